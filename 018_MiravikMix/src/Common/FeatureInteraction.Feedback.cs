using Miravik.License;
using Miravik.Mix.Controls;

namespace Miravik.Mix.Common
{
    public static partial class FeatureInteraction
    {
        /// <summary>打开该功能的反馈窗口。</summary>
        public static void ShowFeedback(FeatureContext context)
        {
            using (var form = new FeedbackForm(context?.FeatureId, context?.FeatureName))
            {
                form.ShowDialog();
            }
        }
    }
}
