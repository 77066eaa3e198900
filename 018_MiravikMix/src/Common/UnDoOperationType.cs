/*
 * Lists the operation kinds that label an undo snapshot. The value only names the snapshot and
 * only reaches logs; what gets recorded depends on the arguments given to the snapshot method.
 */
namespace Miravik.Mix.Common
{
    /// <summary>
    /// 撤销快照的操作类型：只用于标注与日志，快照内容由快照方法的参数决定。
    /// </summary>
    public enum UnDoOperationType
    {
        Change,
        Format,
        Sheet_Range,
        LocalHelper,
        Modify,
        Value,
        Write,
        Formatting,
        Formula,
        RangeFmtWithValues,
        SelectedRange,
        SetExactRange,
        BeforeClear,
        CellEdit,
        CellValues,
        Complex,
        FormatCommand,
        InputAndChangeValue,
        ManualOperation,
        ModifyValue,
        PlainTable,
        RowHeight,
        SetActiveCell,
        SetFocus,
        TextEdit,
        UpdateValuesAndFormulas,
        WriteValues,
        单元格内容设置,
        单元格操作,
        扩散范围
    }
}
