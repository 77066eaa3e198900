using Microsoft.Office.Core;
using Miravik.Common;
using System;
using System.Reflection;

namespace EvvoTec
{
    public partial class RibbonUI
    {
        /// <summary>
        /// 在单元格右键菜单（Cell）顶部加“录入公式”按钮，点击打开录入公式侧栏。
        /// 已加过（按 Tag 找到）时只重新挂上点击事件，不重复添加。
        /// </summary>
        private void AddRightMenu()
        {
            try
            {
                CommandBar cellMenu = Globals.ThisAddIn.Application.CommandBars["Cell"];
                if (cellMenu == null) return;

                foreach (object item in cellMenu.Controls)
                {
                    if (item is CommandBarButton existing && existing.Tag == CALCULATION_FORMULA_MENU_TAG)
                    {
                        comButton = existing;
                        comButton.Click -= AddBmButtonOnClick;
                        comButton.Click += AddBmButtonOnClick;
                        comButton.Visible = true;
                        return;
                    }
                }

                // 临时按钮（Temporary=true），Excel 关闭后不保留
                comButton = (CommandBarButton)cellMenu.Controls.Add(MsoControlType.msoControlButton, Missing.Value, Missing.Value, 1, true);
                comButton.Caption = "录入公式";
                comButton.Tag = CALCULATION_FORMULA_MENU_TAG;
                comButton.Visible = true;
                comButton.Click += AddBmButtonOnClick;
            }
            catch (Exception ex)
            {
                LogHelper.Warn("添加右键菜单“录入公式”失败：" + ex.Message);
            }
        }
    }
}
