/*
 * Opens the local feedback page in a web form and passes the feature code and name as escaped
 * query values. Null values become empty, so the URL always carries both parameters, and the title
 * adds the feature name when one is given.
 */
using System;
using Miravik.Common;
using Miravik.Model;

namespace Miravik.Mix.Controls
{
    /// <summary>
    /// 意见反馈窗口（本地页面 Resources\html\Feedback.html；可带功能代码与名称，如 "ChargeStandardCalculation", "收费标准计算"）。
    /// </summary>
    public class FeedbackForm : WebViewForm
    {
        public FeedbackForm()
            : this(null, null)
        {
        }

        public FeedbackForm(string featureCode, string featureName)
            : base(MiravikInfo.GetLocalUrl("Resources/html/Feedback.html")
                  + "?featureCode=" + Uri.EscapeDataString(featureCode ?? "")
                  + "&featureName=" + Uri.EscapeDataString(featureName ?? ""),
                  WindowSizeType.Standard, false, true, true)
        {
            Text = string.IsNullOrEmpty(featureName) ? "意见反馈" : "意见反馈 - " + featureName;
        }
    }
}
