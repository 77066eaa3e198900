/*
 * Maps a host name to a page folder, ignoring case: Word gives WordHtml, PowerPoint or PPT gives
 * PPTHtml, and anything else, including null, gives ExcelHtml. Url joins that folder and the page
 * with a backslash before building the local URL.
 */
using Miravik.Common;
using System;

namespace Miravik.Mix.Common
{
    /// <summary>
    /// 各宿主共用窗格的页面位置：页面在宿主插件目录下的 ExcelHtml / WordHtml / PPTHtml 中。
    /// </summary>
    internal static class HostPages
    {
        internal static string Folder(string host)
        {
            if (string.Equals(host, "Word", StringComparison.OrdinalIgnoreCase)) return "WordHtml";
            if (string.Equals(host, "PowerPoint", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "PPT", StringComparison.OrdinalIgnoreCase)) return "PPTHtml";
            return "ExcelHtml";
        }

        internal static string Url(string host, string page)
        {
            return MiravikInfo.GetLocalUrl(Folder(host) + "\\" + page);
        }
    }
}
