/*
 * Names the task pane sizes. Members have implicit values from 0 in declared order, so Standard is
 * 0 and also the default. Reordering or inserting members changes the number of every member after
 * them.
 */
namespace Miravik.Model
{
    /// <summary>
    /// 任务窗格尺寸类型（WindowTask.Show / TriggerAdvancedQuery 的第三个参数），
    /// 由 WindowTask 换算为窗格宽度（QuarterWidth、TenthWidth 按窗口宽度比例，原生下 停靠在底部）。
    /// </summary>
    public enum TaskPaneSizeType
    {
        Standard,
        Wide,
        MiddleHight,
        Large,
        MaxPlus,
        XXXLarge,
        Max,
        固定右侧,
        Small,
        Medium,
        Mini,
        原生下,
        ExtraLarge,
        QuarterWidth,
        右侧,
        Full,
        Large_Size,
        Minimal,
        NarrowPane,
        SelectSmall,
        SuperWide,
        TenthWidth,
        XGRL,
        sizeSmall,
        标准2
    }
}
