/*
 * Names the window sizes. Values are implicit from 0 in declared order, so Standard is the
 * default, and inserting a member renumbers every member after it.
 */
namespace Miravik.Model
{
    /// <summary>
    /// 窗体尺寸类型（WebViewForm、WindowSizeHelper.GetBaseWindowSize 等使用）。
    /// </summary>
    public enum WindowSizeType
    {
        Standard,
        Medium,
        Middle,
        Big,
        Large,
        XLarge,
        ExtraLargerScreen,
        FiftyPercent,
        HalfScreen,
        Size80_80,
        最大化
    }
}
