/*
 * Attaches the form's handlers for Excel selection change, sheet activation, workbook activation
 * and cell change. Each delegate is kept in a field, set before any attach is attempted.
 */
using Microsoft.Office.Interop.Excel;

namespace Miravik.Excel
{
    public partial class EnterFormulaForm
    {
        /// <summary>
        /// 绑定 Excel 事件（选区变化、工作表激活、工作簿激活、单元格变化）；已绑定时不重复绑定。
        /// 移除在窗格关闭时进行。
        /// </summary>
        private void BindEvents()
        {
            // A non-null _selectionHandler marks the events as already bound; without an
            // application, nothing is bound.
            if (_application == null || _selectionHandler != null)
            {
                return;
            }

            _selectionHandler = OnSheetSelectionChange;
            _activateHandler = OnSheetActivate;
            _workbookHandler = OnWorkbookActivate;
            _changeHandler = OnSheetChange;
            // Because the handler fields are filled before these calls, a second BindEvents call
            // returns early even if one of these attaches failed.
            TryBind(AttachSheetSelectionChange, "添加 SheetSelectionChange");
            TryBind(AttachSheetActivate, "添加 SheetActivate");
            TryBind(AttachWorkbookActivate, "添加 WorkbookActivate");
            TryBind(AttachSheetChange, "添加 SheetChange");
        }
    }
}
