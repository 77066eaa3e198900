/*
 * Wraps feature-registry actions for calculation panes: opening feedback, toggling a favourite and
 * opening help. Each public method catches every exception, logs it, shows an error box and
 * returns an anonymous object with success and, on failure, a message. This lets callers such as
 * ConcreteMixLookup convert the result to JSON without their own handling.
 */
using System;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Common;
using Miravik.Mix.Controls;

namespace MelraTec.Component
{
    internal static class CostCalculationHelpActions
    {
        public static object OpenFeedback(string keyId, string fallbackName)
        {
            try
            {
                Feature selfFeature = FeatureListHandler.GetFeatureByKeyID(keyId);
                // When the key is not registered, the key itself and a tag built from the fallback
                // name stand in for the registered id and tags.
                var context = FeatureInteraction.Capture(selfFeature?.xml_id ?? keyId, selfFeature?.xml_tags ?? "公路造价*" + fallbackName, "cost");
                FeatureInteraction.ShowFeedback(context);
                return new { success = true };
            }
            catch (Exception ex)
            {
                LogHelper.Error("打开公路造价计算反馈失败", ex);
                Miravik.Mix.Controls.InfoBox.ShowError("打开反馈失败：" + ex.Message);
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Uses the registered feature or, if there is none, a new one from CreateFeature, then
        /// fills only blank launch fields so registered values are kept. A null toggle result is
        /// reported as a warning and a failure object rather than as an exception.
        /// </summary>
        public static object ToggleStar(
            string keyId,
            string fallbackName,
            string functionName,
            string functionParam,
            string htmlName)
        {
            try
            {
                Feature feature = FeatureListHandler.GetFeatureByKeyID(keyId) ?? CreateFeature(keyId, fallbackName, functionName, htmlName);
                if (string.IsNullOrWhiteSpace(feature.FunctionName))
                {
                    // A blank functionName argument falls back to the feature's own action name.
                    feature.FunctionName = string.IsNullOrWhiteSpace(functionName) ? feature.xml_onAction : functionName;
                }
                if (string.IsNullOrWhiteSpace(feature.FunctionParam))
                {
                    feature.FunctionParam = string.IsNullOrWhiteSpace(functionParam) ? keyId : functionParam;
                }
                if (string.IsNullOrWhiteSpace(feature.HtmlName))
                {
                    feature.HtmlName = htmlName;
                }

                bool? isStarred = ReflectionFunction.ReflectionJson_Toggle(feature, "Cost");
                if (isStarred.HasValue)
                {
                    // The message uses the feature's name, or the fallback name when it has none.
                    string name = string.IsNullOrWhiteSpace(feature.name) ? fallbackName : feature.name;
                    InfoBox.ShowInfo(isStarred.Value ? "功能" + name + "已添加到我的功能中" : "我的功能中" + name + "已删除");
                    return new { success = true, isStarred = isStarred.Value };
                }

                InfoBox.ShowWarning("收藏状态切换失败，请稍后重试。");
                return new { success = false, message = "收藏状态切换失败" };
            }
            catch (Exception ex)
            {
                LogHelper.Error("切换公路造价计算收藏失败", ex);
                InfoBox.ShowError("收藏操作失败：" + ex.Message);
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Convenience overload that passes no shared help key.
        /// </summary>
        public static object OpenHelp(string keyId, string fallbackTitle, string fallbackHelpUrl)
        {
            return OpenHelp(keyId, fallbackTitle, fallbackHelpUrl, null);
        }

        /// <summary>
        /// Resolution order is the feature's own help_url, then the shared feature's when
        /// commonHelpKeyId is given and the first has none, then fallbackHelpUrl. Only URLs
        /// starting with http, in any case, go to the control help viewer.
        /// </summary>
        public static object OpenHelp(
            string keyId,
            string fallbackTitle,
            string fallbackHelpUrl,
            string commonHelpKeyId)
        {
            try
            {
                Feature feature = FeatureListHandler.GetFeatureByKeyID(keyId);
                if ((feature == null || string.IsNullOrWhiteSpace(feature.help_url)) && !string.IsNullOrWhiteSpace(commonHelpKeyId))
                {
                    feature = FeatureListHandler.GetFeatureByKeyID(commonHelpKeyId);
                }
                if (feature != null && !string.IsNullOrWhiteSpace(feature.help_url)
                    && feature.help_url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    HelpManager.ShowCtrlHelp(feature);
                    return new { success = true };
                }
                if (!string.IsNullOrWhiteSpace(fallbackHelpUrl))
                {
                    string helpUrl = fallbackHelpUrl;
                    // Appends the singleDoc query only once; a URL that already contains it is
                    // left unchanged.
                    if (!helpUrl.Contains("?singleDoc")) helpUrl += "?singleDoc";
                    WebPageHelper.ShowHelpPage(fallbackTitle + "_帮助文档", helpUrl);
                    return new { success = true };
                }
                InfoBox.ShowWarning("当前功能暂未配置帮助文档。");
                return new { success = false, message = "当前功能暂未配置帮助文档" };
            }
            catch (Exception ex)
            {
                LogHelper.Error("打开公路造价计算帮助失败", ex);
                InfoBox.ShowError("打开帮助失败：" + ex.Message);
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Builds an unregistered feature with the key as both ids and as the launch parameter; the
        /// concrete mix button gets a different parent path from other keys.
        /// </summary>
        private static Feature CreateFeature(
            string keyId,
            string fallbackName,
            string functionName,
            string htmlName)
        {
            return new Feature
            {
                KeyID = keyId,
                name = fallbackName,
                xml_id = keyId,
                xml_label = fallbackName,
                parent = keyId == ConcreteMixLookup.ButtonId ? "工程百宝箱//造价工具" : "公路造价//造价工具",
                xml_tags = "公路造价*" + fallbackName,
                xml_onAction = functionName,
                FunctionName = functionName,
                FunctionParam = keyId,
                HtmlName = htmlName
            };
        }
    }
}
