/*
 * Subscribes OnSheetChange to Excel's WorkbookActivate event, and the static
 * _excelEventsRegistered flag prevents a second subscription.
 */
using Miravik.Common;
using System;
using Microsoft.Office.Interop.Excel;

namespace Miravik.Excel.Controls
{
    internal partial class SheetManager
    {
        /// <summary>
        /// 注册工作簿切换事件（只注册一次），切换时由 OnSheetChange 记录。
        /// </summary>
        private static void RegisterExcelEvents()
        {
            if (_excelEventsRegistered)
            {
                return;
            }

            try
            {
                // With no Excel application yet, the method returns without setting the flag, so a
                // later call can still subscribe.
                Microsoft.Office.Interop.Excel.Application app = ExcelHandler.Instance?.xlApp;
                if (app == null)
                {
                    return;
                }

                app.WorkbookActivate += new AppEvents_WorkbookActivateEventHandler(OnSheetChange);
                // The flag is set only after the subscription succeeds; if the subscription
                // throws, the error is logged and the next call tries again.
                _excelEventsRegistered = true;
            }
            catch (Exception ex)
            {
                LogHelper.Error("注册工作表管理Excel事件失败: " + ex.Message, ex);
            }
        }
    }
}
