/*
 * Static service URLs; the Domain-based ones are built once when this class is initialized, so
 * changing the Domain field afterwards does not change them.
 */
namespace Miravik.Update.Common
{
    public class MiravikAddress
    {
        /// <summary>
        /// These two addresses are fixed and do not use Domain.
        /// </summary>
        public static string Library = "http://www.product.example:10086";
        public static string HelpDocument = "http://www.product.example/MelraTecHelp/Index.html";
        public static string SmartCost = $"{MiravikInfo.Domain}/admin/EvvoTecWeb/EasySearchCloud.aspx";
        public static string WebStyleDemo = $"{MiravikInfo.Domain}/admin/EvvoTecWeb/sidebar/demo.html";
        public static string WebViewDemo = $"{MiravikInfo.Domain}/js/webview/webview-demo.html";
        public static string QuotaQuery = $"{MiravikInfo.Domain}/admin/EvvoTecWeb/QuotaQuery.aspx";
        public static string OCRPdf = $"{MiravikInfo.Domain}/PrireFenV1.html";
    }
}
