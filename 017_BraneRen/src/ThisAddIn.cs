using System;
using System.Windows.Forms;

using Miravik.Mix.Common;
using Miravik.Common;
namespace BraneRen
{
    public partial class ThisAddIn
    {
        private RibbonUI ribbon;

        private void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            Miravik.Mix.Common.WindowTask.TaskPaneHost = new SlideTaskPaneHost();
            // 确保 UI 线程有可用的调度器用于 BeginInvoke（WinForms 不会自动创建）
            var uiAnchor = new Control();
            // Reading Handle forces the native window to be created on the UI thread, so
            // BeginInvoke on this control can marshal work back here.
            _ = uiAnchor.Handle;
            WindowTask.UiInvoker = uiAnchor;

            // 表格美化按列自适应时读取「美化设置」保存的参数
            IniOneStepExcelTableBeautify.GetBeautifulTableConfig = BeautifulTableSettingsStore.LoadMerged;
        }

        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            // The ribbon object is created once and reused, so later calls return the same
            // instance that shutdown cleans up.
            if (ribbon == null)
            {
                ribbon = new RibbonUI();
            }
            return ribbon;
        }

        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            try
            {
                ribbon?.DisposeTokenSyncSubscription();
                ribbon?.ClearHotkey();
            }
            catch (Exception ex)
            {
                LogHelper.Warn($"ThisAddIn: Shutdown 清理失败: {ex.Message}");
            }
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
