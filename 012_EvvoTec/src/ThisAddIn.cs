/*
 * Startup installs shared window services: a task-pane host, a UI invoker bound to a control
 * created on the startup thread, and the Excel dispatcher. Office is handed one cached ribbon
 * object.
 */
using System;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Excel;
using Miravik.Mix.Common;

namespace EvvoTec
{
    public partial class ThisAddIn
    {
        private RibbonUI ribbon;

        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            WindowTask.TaskPaneHost = new MelraTec.ExcelTaskPaneHost();
            var uiAnchor = new Control();
            // Reading Handle forces the window handle to exist now, on this thread, so Invoke or
            // BeginInvoke on the control later runs work here.
            _ = uiAnchor.Handle;
            WindowTask.UiInvoker = uiAnchor;
            try
            {
                ExcelStaDispatcher.Initialize(Application);
            }
            catch (Exception ex)
            {
                LogHelper.Warning($"[ExcelStaDispatcher] Initialize failed: {ex.Message}");
            }
        }

        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            if (ribbon == null)
            {
                ribbon = new RibbonUI();
            }
            return ribbon;
        }

        #region VSTO 生成的代码

        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
        }
        #endregion
    }
}
