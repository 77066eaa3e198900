/*
 * Sets up an Excel add-in when it starts. Startup sets the license product key and starts token
 * refresh, installs the Excel task-pane and product-info hosts, and creates a UI-thread invoker.
 * It then sets up the STA dispatcher and WebView, plugs Excel web-page helpers into the
 * table-beautify and undo delegates, and starts the calculation runtime. Shutdown disposes that
 * runtime, releases the token-refresh host, cleans up the STA handler and resets the WebView2
 * focus fix. AutomationService is handed to COM so that VBA can trigger undo.
 */
using System;
using System.Windows.Forms;

using Miravik.Mix.Common;
using Miravik.Common;
using Miravik.Excel;
using Miravik.Excel.Component;
namespace IxmeZo
{
    public partial class ThisAddIn
    {
        /// <summary>
        /// Created once with the add-in and returned on every automation request, so all VBA
        /// callers share this one instance.
        /// </summary>
        private readonly AutomationService _automationService = new AutomationService();
        private RibbonUI ribbon;
        /// <summary>
        /// Holds the handle returned by StartCalculationRuntime; UnregisterExcelEvents disposes it
        /// and sets it to null, so a second call does nothing.
        /// </summary>
        private IDisposable _calculationRuntime;

        private async void ThisAddIn_Startup(object sender, System.EventArgs e)
        {
            Miravik.License.License.productKey = Miravik.License.StorageKey.IxmeZo;
            Miravik.License.TokenRefreshCoordinator.Start(Miravik.License.StorageKey.IxmeZo);
            Miravik.Mix.Common.WindowTask.TaskPaneHost = new ExcelTaskPaneHost();
            MiravikInfo.MiravikInfoHost = new ExcelMiravikInfoHost();
            // 确保 UI 线程有可用的调度器用于 BeginInvoke（WinForms 不会自动创建）
            var uiAnchor = new Control();
            // Reading Handle creates the native window now, on the startup thread. A control
            // without a handle cannot marshal invoke calls, so UiInvoker would be unusable.
            _ = uiAnchor.Handle;
            WindowTask.UiInvoker = uiAnchor;
            try
            {
                // A failure here is only logged, and startup continues without the dispatcher.
                ExcelStaDispatcher.Initialize(Globals.ThisAddIn.Application);
            }
            catch (Exception ex)
            {
                LogHelper.Warning($"[ExcelStaDispatcher] Initialize failed: {ex.Message}");
            }

            WebViewEnvironmentManager.Prewarm();

            // The beautify component gets its config loader, success message, caption and two
            // override actions as delegates, so its behaviour comes from the Excel component
            // helpers set here.
            IniOneStepExcelTableBeautify.GetBeautifulTableConfig =
                Miravik.Excel.Component.BeautifulTableSettingsStore.LoadMerged;
            IniOneStepExcelTableBeautify.OnBeautifySuccess = () =>
                Miravik.Mix.Controls.InfoBox.ShowInfo("美化成功");
            IniOneStepExcelTableBeautify.MessageBoxCaption = Miravik.Common.MiravikInfo.ProductName;
            IniOneStepExcelTableBeautify.ConfiguredBeautifyOverride =
                Miravik.Excel.Component.ExcelWebPageHelper.RunOneClickBeautifyByPersistedStyle;
            IniOneStepExcelTableBeautify.AdaptCellOverride =
                Miravik.Excel.Component.ExcelWebPageHelper.RunBeautifyAdaptCellUndoable;
            // ExcelUndoBridge calls these delegates to open range, worksheet, worksheet-collection
            // or new-workbook undo scopes and to complete them, instead of calling the helpers
            // directly.
            ExcelUndoBridge.BeginRangeUndoHandler =
                Miravik.Excel.Component.ExcelWebPageHelper.BeginSharedRangeUndo;
            ExcelUndoBridge.BeginFullRangeUndoHandler =
                Miravik.Excel.Component.ExcelWebPageHelper.BeginSharedFullRangeUndo;
            ExcelUndoBridge.BeginWorksheetUndoHandler =
                Miravik.Excel.Component.ExcelWebPageHelper.BeginSharedWorksheetUndo;
            ExcelUndoBridge.BeginWorksheetCollectionUndoHandler =
                Miravik.Excel.Component.ExcelWebPageHelper.BeginSharedWorksheetCollectionUndo;
            ExcelUndoBridge.BeginCreatedWorkbookUndoHandler =
                Miravik.Excel.Component.ExcelWebPageHelper.BeginSharedCreatedWorkbookUndo;
            ExcelUndoBridge.CompleteUndoHandler =
                Miravik.Excel.Component.ExcelWebPageHelper.CompleteSharedUndo;
            ExcelHandler.Initialize(Application);
            // Started last, after ExcelHandler has been set up with the same Application; the
            // returned object is kept so Shutdown can dispose it.
            _calculationRuntime = Miravik.Excel.MiravikSheet.StartCalculationRuntime(Application);
        }

        protected override object RequestComAddInAutomationService()
        {
            // 将COM接口中的事件暴露给VBA
            return _automationService;
        }

        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            // The ribbon is created on the first request and the same instance is returned on
            // later calls; Shutdown uses this field too.
            if (ribbon == null)
            {
                ribbon = new RibbonUI();
            }
            return ribbon;
        }

        private void ThisAddIn_Shutdown(object sender, System.EventArgs e)
        {
            UnregisterExcelEvents();
            ribbon?.DisposeTokenSyncSubscription();
            // Sets the same product key as Startup before releasing the host registered under that
            // key.
            Miravik.License.License.productKey = Miravik.License.StorageKey.IxmeZo;
            Miravik.License.TokenRefreshCoordinator.ReleaseHost(Miravik.License.StorageKey.IxmeZo);

            // 清理STA调度器
            ExcelStaHandler.Instance?.Cleanup();

            try
            {
                // The focus fix is reset only when the task-pane host is the Excel host installed
                // at Startup. Any exception is logged so the rest of shutdown is not cut short.
                if (Application != null && WindowTask.TaskPaneHost is ExcelTaskPaneHost eh)
                {
                    eh.ResetWebView2FocusFix();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn($"ThisAddIn: Shutdown 时清理焦点修复事件失败: {ex.Message}");
            }
        }

        private void UnregisterExcelEvents()
        {
            _calculationRuntime?.Dispose();
            _calculationRuntime = null;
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

        /// <summary>
        /// 获取当前Excel窗口的HWND（用于Token通知等场景）
        /// </summary>
        public int GetCurrentHwnd()
        {
            var hwnd = Miravik.Mix.Common.OfficeWindowHelper.GetActiveWindowHandle().ToInt64();
            // The handle is read as 64-bit and returned only if it fits in an int, otherwise 0.
            // For example, 0x1A2B3C is returned unchanged, while 0x100000000 returns 0.
            if (hwnd >= int.MinValue && hwnd <= int.MaxValue)
            {
                return (int)hwnd;
            }
            return 0;
        }
        #endregion

    }
}

namespace IxmeZo
{
    using System.Runtime.InteropServices;
    using System.ComponentModel;
    using System.Resources;
    using System.CodeDom.Compiler;
    using Excel = Microsoft.Office.Interop.Excel;
    using Office = Microsoft.Office.Core;
    using Microsoft.Office.Tools.Excel;

    /// <summary>
    /// Excel AutomationService 自动化服务类,用于自动运行INI相关功能
    /// 该类的公共方法通过 requestService 方法传给了 VBA，VBA 侧通过 IxmeZo.AutomationService 访问这些方法
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class AutomationService
    {
        public void UnDoFuntion()
        {
            try
            {
                Miravik.Common.LogHelper.WriteLog("[UnDoTrace] AutomationService.UnDoFuntion 被 VBA 调用（IxmeZo）");
                // Undo runs under the "IxmeZo" key against the add-in's Application. Exceptions
                // are logged here and not raised back to the VBA caller.
                Miravik.Mix.Common.UnDoManager.UnDo("IxmeZo", Globals.ThisAddIn.Application);
            }
            catch (Exception ex2)
            {
                Miravik.Common.LogHelper.Warn($"[UnDoTrace] AutomationService.UnDoFuntion 异常（IxmeZo）: {ex2.Message}");
            }
        }
    }
}
