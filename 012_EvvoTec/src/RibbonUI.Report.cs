using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using MelraTec.Controls;
using Miravik.Mix.Common;

namespace EvvoTec
{
    public partial class RibbonUI
    {
        #region 报表整理

        // 同望报表整理（2008 版 btnTW01…、2009 版 btnTW9-…、2018 版 btnTW10-…、btnXD_…）：按钮 id 选定要整理的表
        public void btnTooneReport_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => tabFomOldComponent.Toone(control.Id));
        }

        // 纵横（SmartCost）报表整理：按钮 id 选定要整理的表
        public void btnSmartCostReport_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => tabFomOldComponent.SmartCost(control.Id));
        }

        // 纵横 2018 版报表整理
        public void btnSmartCost2018Report_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => tabFomOldComponent.SmartCost2018(control.Id));
        }

        // XJTW2008 报表整理
        public void btnXJTWReport_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => tabFomOldComponent.XJTW(control.Id));
        }

        // 一键报表整理
        public void btnOneClickOrganization_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => new Component.ReportCleanupManager(Globals.ThisAddIn.Application).OneClickOrganization());
        }

        // 插入清单子目：选区写入 -a、-b …
        public void btnBoqSubItems_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () =>
            {
                if (Globals.ThisAddIn.Application.Selection is Range selection)
                {
                    FillBoqSubItems(selection);
                }
            });
        }

        // 清单编号整理
        public void btnBOQFomatter_Click(IRibbonControl control)
        {
            HandleButtonClick(control, () => WindowTask.Show("清单编号整理", () => BOQFomatter.ShowForm()));
        }

        #endregion
    }
}
