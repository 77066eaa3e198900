/*
 * Flow layout panel with AutoScroll on that, after each layout pass, applies the constructor's
 * width to the first VScrollBar found among its child controls.
 */
using System.Linq;
using System.Windows.Forms;

namespace Miravik.Controls.Template
{
    public class MiravikFlowLayoutPanel : FlowLayoutPanel
    {
        private int scrollWidth;
        /// <summary>
        /// 自定义宽度
        /// </summary>
        /// <param name="scrollWidth"></param>
        public MiravikFlowLayoutPanel(int scrollWidth)
        {
            this.AutoScroll = true;
            this.scrollWidth = scrollWidth;
        }
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);

            // Only child controls of type VScrollBar are matched; if none has been added, the
            // layout pass leaves things as the base arranged them.
            if (this.AutoScroll)
            {
                // 找到滚动条
                var scrollBar = this.Controls.OfType<VScrollBar>().FirstOrDefault();
                if (scrollBar != null)
                {
                    // 设置滚动条的宽度
                    scrollBar.Width = this.scrollWidth; // 自定义宽度
                }
            }
        }
    }
}
