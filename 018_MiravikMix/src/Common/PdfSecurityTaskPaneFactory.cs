using System.Windows.Forms;
using Miravik.Common;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// “PDF去密码”任务窗格（本地页面 Resources\html\PdfSecurity.html）。
    /// </summary>
    public static class PdfSecurityTaskPaneFactory
    {
        public static UserControl Create()
        {
            return new WebViewUserControl(MiravikInfo.GetLocalUrl("Resources/html/PdfSecurity.html"));
        }
    }
}
