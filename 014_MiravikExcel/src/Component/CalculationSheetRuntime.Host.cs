/*
 * Holds the Excel event subscriptions for calculation sheets. The constructor hooks the
 * application events and checks the open workbooks. Ensure adds per-sheet Change handlers only
 * when the application-wide event could not be attached, and Dispose detaches all of them once.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using Miravik.Common;

namespace Miravik.Excel.Component
{
    public static partial class CalculationSheetRuntime
    {
        private sealed partial class HostSubscription
        {
            public HostSubscription(Application app)
            {
                App = app;
                Users = 1;
                _dispatcher = ExcelStaDispatcher.Instance;
                _fallbackSheets = new List<Worksheet>();
                // 应用级 SheetChange 不可用时（部分 WPS 版本），改为逐表订阅 Change。
                try
                {
                    App.SheetChange += Changed;
                    // This flag records which change path is live; Ensure and Dispose both branch
                    // on it.
                    _applicationChange = true;
                }
                catch (Exception ex)
                {
                    _applicationChange = false;
                    LogHelper.Warning("计算表格应用级变更事件不可用，改为逐表订阅: " + ex.Message);
                }
                App.WorkbookOpen += Opened;
                App.WorkbookNewSheet += NewSheet;
                App.SheetActivate += Activated;
                App.WorkbookBeforeClose += Closing;
                try
                {
                    // Workbooks is 1-based; workbooks already open before the subscription are
                    // checked here because WorkbookOpen fires only for ones opened later.
                    for (int i = 1; i <= App.Workbooks.Count; i++) EnsureWorkbook(App.Workbooks[i]);
                }
                catch (Exception ex)
                {
                    LogHelper.Warning("计算表格启动检查失败: " + ex.Message);
                }
            }

            /// <summary>
            /// 计算表在应用级事件不可用时逐表挂接 Change；同一张表只挂一次。
            /// </summary>
            public void Ensure(Worksheet sheet)
            {
                // With the application event attached, sheets need no handler of their own, so
                // this returns early.
                if (_disposed || sheet == null || _applicationChange) return;
                if (!MiravikSheet.IsCalculationSheet(sheet) || _fallbackSheets.Contains(sheet)) return;
                sheet.Change += FallbackChanged;
                _fallbackSheets.Add(sheet);
            }

            public void Dispose()
            {
                // The flag makes a second Dispose a no-op and also stops Ensure from adding
                // handlers afterwards.
                if (_disposed) return;
                _disposed = true;
                try
                {
                    if (_applicationChange) App.SheetChange -= Changed;
                    App.WorkbookOpen -= Opened;
                    App.WorkbookNewSheet -= NewSheet;
                    App.SheetActivate -= Activated;
                    App.WorkbookBeforeClose -= Closing;
                }
                catch (Exception ex)
                {
                    LogHelper.Warning("计算表格事件注销失败: " + ex.Message);
                }
                foreach (Worksheet sheet in _fallbackSheets)
                {
                    // Each sheet is detached on its own, so a closed or failing sheet does not
                    // leave the others attached.
                    try { sheet.Change -= FallbackChanged; } catch { }
                }
                _fallbackSheets.Clear();
            }
        }
    }
}
