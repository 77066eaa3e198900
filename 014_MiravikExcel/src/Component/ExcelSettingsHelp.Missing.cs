/*
 * Attaches the sheet-activate and workbook-activate handlers to the running Excel application at
 * most once, guarded by a shared flag, and logs instead of throwing when Excel is unavailable or
 * attaching fails.
 */
using Miravik.Common;
using System;
using Microsoft.Office.Interop.Excel;

namespace Miravik.Excel.Component
{
    public partial class ExcelSettingsHelp
    {
        /// <summary>
        /// 注册Excel事件（工作表切换、工作簿切换），已注册时不重复注册；与 UnregisterExcelEvents 对应
        /// </summary>
        private static void RegisterExcelEventsIfNeeded()
        {
            // Once the flag is set, further calls do nothing, so the handlers are never attached
            // twice.
            if (eventsRegistered) return;
            try
            {
                var xlApp = Miravik.Common.ExcelHandler.Instance?.xlApp;
                if (xlApp == null)
                {
                    LogHelper.Warning("⚠️ Excel应用程序不可用，无法注册事件");
                    return;
                }

                // The delegates are kept in the static fields so that UnregisterExcelEvents can
                // detach the same instances.
                sheetActivateHandler = new AppEvents_SheetActivateEventHandler(OnExcelSheetActivate);
                workbookActivateHandler = new AppEvents_WorkbookActivateEventHandler(OnExcelWorkbookActivate);
                xlApp.SheetActivate += sheetActivateHandler;
                xlApp.WorkbookActivate += workbookActivateHandler;
                // The flag is set only after both handlers are attached. If Excel is absent or an
                // exception is caught, it stays false and the next call tries again.
                eventsRegistered = true;
                LogHelper.Info("✅ 已注册Excel工作表切换和工作簿切换事件");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"❌ 注册Excel事件时发生异常: {ex.Message}");
            }
        }
    }
}
