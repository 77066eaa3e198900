using System.Windows.Forms;

using Miravik.Mix.Common;
using Miravik.Common;
namespace PrireVex
{
    public partial class ThisAddIn
    {
        private RibbonUI ribbon;

        /// <summary>
        /// Ribbon_Load does the rest of the start-up (product key, Word handlers, silent login);
        /// here only what must exist before the ribbon loads: the task pane host and the UI
        /// thread invoker.
        /// </summary>
        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            Miravik.Mix.Common.WindowTask.TaskPaneHost = new WordTaskPaneHost();
            // 确保 UI 线程有可用的调度器用于 BeginInvoke（WinForms 不会自动创建）
            var uiAnchor = new Control();
            // Reading Handle forces the native window to be created on the UI thread, so
            // BeginInvoke on this control can marshal work back here.
            _ = uiAnchor.Handle;
            WindowTask.UiInvoker = uiAnchor;
        }

        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            // The ribbon object is created once and reused, so later calls return the same
            // instance that shutdown disposes.
            if (ribbon == null)
            {
                ribbon = new RibbonUI();
            }
            return ribbon;
        }

        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            ribbon?.DisposeTokenSyncSubscription();

            // 清理STA调度器
            WordStaHandler.Cleanup();
        }

        #region VSTO 生成的代码

        /// <summary>
        ///  设计器支持所需的方法 - 不要修改
        ///  使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InternalStartup()
        {
            this.Startup += new System.EventHandler(ThisAddIn_Startup);
            this.Shutdown += new System.EventHandler(ThisAddIn_Shutdown);
        }

        #endregion

    }
}
