/*
 * Places a single tagged “录入公式” button at the top of Excel's Cell context menu and keeps the given
 * click handler attached once across repeated calls.
 */
using Microsoft.Office.Core;
using Miravik.Common;
using System;
using System.Reflection;

namespace Miravik.Excel.Common
{
    /// <summary>
    /// 单元格右键菜单（Cell）顶部的“录入公式”按钮，各 Excel 加载项的 AddRightMenu 共用。
    /// </summary>
    public static class CalculationFormulaMenu
    {
        /// <summary>
        /// 加按钮并挂上点击事件；已加过（按 Tag 找到）时只重新挂上点击事件，不重复添加。失败时记日志并返回 null。
        /// </summary>
        public static CommandBarButton Add(Microsoft.Office.Interop.Excel.Application app, string tag, _CommandBarButtonEvents_ClickEventHandler onClick)
        {
            try
            {
                CommandBar cellMenu = app.CommandBars["Cell"];
                // A missing Cell bar returns null, the same result as a failure.
                if (cellMenu == null) return null;

                // Matching is by Tag alone, so two callers passing the same tag share one button.
                foreach (object item in cellMenu.Controls)
                {
                    if (item is CommandBarButton existing && existing.Tag == tag)
                    {
                        // Removing before adding means a repeat call with the same handler leaves
                        // it attached once rather than firing twice per click.
                        existing.Click -= onClick;
                        existing.Click += onClick;
                        existing.Visible = true;
                        return existing;
                    }
                }

                // 临时按钮（Temporary=true），Excel 关闭后不保留
                var button = (CommandBarButton)cellMenu.Controls.Add(MsoControlType.msoControlButton, Missing.Value, Missing.Value, 1, true);
                button.Caption = "录入公式";
                button.Tag = tag;
                button.Visible = true;
                button.Click += onClick;
                return button;
            }
            catch (Exception ex)
            {
                LogHelper.Warn("添加右键菜单“录入公式”失败：" + ex.Message);
                return null;
            }
        }
    }
}
