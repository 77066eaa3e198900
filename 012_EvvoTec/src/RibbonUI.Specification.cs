/*
 * Two ribbon callbacks for the specification menu: one opens the part of the button tag after its
 * first '*' in an extra-large web window, the other forwards to btnOpenExe_Click.
 */
using Miravik.Mix;
using Miravik.Model;
using Office = Microsoft.Office.Core;

namespace EvvoTec
{
    public partial class RibbonUI
    {
        /// <summary>
        /// 规范下载菜单（GetContent）里由服务器列表生成的规范按钮：tag 为 “公路造价*规范地址”，
        /// 地址在网页窗口中打开，与 OnButtonClick 打开电子规范的方式相同。
        /// </summary>
        public void Specification_Click(Office.IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                string tag = control.Tag ?? string.Empty;
                // With no '*', IndexOf gives -1 and Substring(0) keeps the whole tag; "a*b" yields
                // "b", and a null tag becomes empty and stops at the check below.
                string address = tag.Substring(tag.IndexOf('*') + 1);
                if (string.IsNullOrWhiteSpace(address))
                {
                    return;
                }
                WebPageHelper.ShowTemplate("电子规范", address, WindowSizeType.ExtraLargerScreen);
            });
        }

        /// <summary>规范下载菜单的固定条目用大写开头的回调名，转到 btnOpenExe_Click 按按钮 id 打开文件。</summary>
        public void BtnOpenExe_Click(Office.IRibbonControl control)
        {
            btnOpenExe_Click(control);
        }
    }
}
