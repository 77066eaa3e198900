using Miravik.License;
using System.Windows.Forms;

namespace Miravik.Mix.Common
{
    public static partial class FeatureInteraction
    {
        /// <summary>
        /// 反馈快捷方式：按住 Shift（不按 Ctrl，Ctrl 是帮助）点击功能时打开该功能的反馈窗口并返回 true；否则返回 false。
        /// </summary>
        public static bool TryShowFeedbackShortcut(FeatureContext context)
        {
            if ((Control.ModifierKeys & (Keys.Shift | Keys.Control)) != Keys.Shift)
            {
                return false;
            }
            ShowFeedback(context);
            return true;
        }
    }
}
