/*
 * Opens the help document page through WebPageHelper, using the help-document caption as its
 * title.
 */
using Miravik.Common;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 帮助文档链接窗口（功能区“帮助文档”）。
    /// </summary>
    public static class PublicHelperLink
    {
        public static void ShowPublicHelperLinkForm()
        {
            WebPageHelper.ShowHelpPage("帮助文档", MiravikAddress.HelpDocument);
        }
    }
}
