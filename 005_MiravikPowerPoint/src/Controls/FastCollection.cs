/*
 * Creates the favourites pane and gives it a delegate that runs each chosen feature on
 * PowerPoint's STA thread through InvokeOnSTAAsync.
 */
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;

namespace Miravik.PowerPoint.Controls
{
    /// <summary>
    /// PPT快速收藏工具（我的功能）：收藏的功能在 PowerPoint 的 STA 线程上执行。
    /// </summary>
    internal class FastCollection
    {
        internal static UserControl GetFastCollection()
        {
            return FastCollectionPage.Create(feature => PptStaHandler.Instance.InvokeOnSTAAsync(feature));
        }
    }
}
