/*
 * Hooks the Excel application's selection-change and sheet-change events to this class's handlers
 * and starts clipboard monitoring, guarded by a static flag so repeated calls do nothing.
 */
using Miravik.Common;
using System;
using Microsoft.Office.Interop.Excel;

namespace Miravik.Excel.Controls
{
    partial class CopyPasteManager
    {
        /// <summary>
        /// 注册Excel事件（选区变化、单元格变化）并启动剪贴板监控；UnregisterExcelEvents 移除它们。
        /// </summary>
        private static void RegisterExcelEvents()
        {
            try
            {
                var app = GetExcelApp();
                if (_eventsRegistered || app == null)
                {
                    return;
                }

                _selectionChangeHandler = new AppEvents_SheetSelectionChangeEventHandler(OnSheetSelectionChange);
                app.SheetSelectionChange += _selectionChangeHandler;
                _sheetChangeHandler = new AppEvents_SheetChangeEventHandler(OnSheetChange);
                app.SheetChange += _sheetChangeHandler;

                StartClipboardMonitoring();
                // The flag is set only after both subscriptions and the monitoring start succeed;
                // a failure is logged and leaves it false, so a later call tries again.
                _eventsRegistered = true;
                LogHelper.Info("增强复制粘贴功能：Excel事件已注册");
            }
            catch (Exception ex)
            {
                LogHelper.Error("注册Excel事件失败: " + ex.Message, ex);
            }
        }
    }
}
