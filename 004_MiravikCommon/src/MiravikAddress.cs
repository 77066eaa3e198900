namespace Miravik.Common
{
    /// <summary>
    /// These fields read MiravikInfo.Domain once, when this class is first used, so a later change
    /// to Domain is not reflected. HelpDocument and Library never use Domain.
    /// </summary>
    public  class MiravikAddress
    {
        /// <summary>
        /// 帮助文档
        /// </summary>
        public static string HelpDocument = "https://help.costsoft.example/wiki/help?# 《易造价帮助文档》";
        /// <summary>
        /// EXCEL智能在线查询(类似视频里的内容，告诉客户这个东西的效果就行)
        /// </summary>
        public static string SmartCost = MiravikInfo.Domain+ "/admin/EvvoTecWeb/EasySearchCloud.aspx";

        /// <summary>
        /// 样式展示demo地址
        /// </summary>
        public static string WebStyleDemo = MiravikInfo.Domain + "/admin/EvvoTecWeb/sidebar/demo.html";

        /// <summary>
        /// 新标签页 webview 实时效果展示
        /// </summary>
        public static string WebViewDemo = MiravikInfo.Domain + "/js/webview/webview-demo.html";

        /// <summary>
        /// 定额查询
        /// </summary>
        public static string QuotaQuery = MiravikInfo.Domain + "/admin/EvvoTecWeb/QuotaQuery.aspx";

        /// <summary>
        /// OCR PDF（自研站点主页：/PrireFenV1.html）
        /// </summary>
        public static string OCRPdf = MiravikInfo.Domain + "/PrireFenV1.html";

        /// <summary>
        /// 构件库配置地址
        /// </summary>
        public static string Library = "http://www.costsoft.example:10086";

        /// <summary>
        /// 会员充值跳转
        /// </summary>
        public static string MemberPayment = MiravikInfo.Domain + "/admin/order/PaymentMain.html";

        /// <summary>
        /// 会员购买跳转
        /// </summary>
        public static string MenberMain = MiravikInfo.Domain + "/admin/order/MemberMain.html";
    }
}
