/*
 * Builds a web-view task pane shared by the cost calculators and routes page messages to them. The
 * calculator's prefix is stripped from each matching action; Help, Feedback and Favorite are
 * handled here, and other names go to the calculator's handler. Replies are JSON objects carrying
 * success with data or a message, plus the page's requestId. Argument and JSON errors become
 * warnings, other errors become error boxes. The remaining helpers read numbers from payloads and
 * format results.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelraTec.Component
{
    /// <summary>
    /// 造价小计算器任务窗格：加载 CostHtml 下的页面，页面动作以 “前缀+动作名” 发来，
    /// 统一回复 {success, data|message}，并带回 requestId；前缀+Help/Feedback/Favorite 为帮助、反馈和收藏。
    /// </summary>
    internal static class CostCalculatorPane
    {
        /// <param name="handle">处理本计算器的动作（去掉前缀后的名字），返回 data；未知动作返回 false 表示不处理。</param>
        public static UserControl Create(string htmlName, string prefix, string buttonId, string title,
            Func<string, JObject, Tuple<bool, object>> handle)
        {
            try
            {
                var pane = new WebViewUserControl(MiravikInfo.GetLocalUrl("CostHtml\\" + htmlName));
                pane.RegisterHandler((action, payload, id) =>
                {
                    // Actions without this prefix get a null result, meaning they are not handled
                    // here.
                    if (action == null || !action.StartsWith(prefix, StringComparison.Ordinal))
                        return Task.FromResult<JToken>(null);
                    string name = action.Substring(prefix.Length);
                    JObject response;
                    try
                    {
                        switch (name)
                        {
                            case "Help":
                                response = JObject.FromObject(CostCalculationHelpActions.OpenHelp(buttonId, title, null));
                                break;
                            case "Feedback":
                                response = JObject.FromObject(CostCalculationHelpActions.OpenFeedback(buttonId, title));
                                break;
                            case "Favorite":
                                response = JObject.FromObject(CostCalculationHelpActions.ToggleStar(buttonId, title, buttonId + "_Click", buttonId, htmlName));
                                break;
                            default:
                                var handled = handle(name, payload);
                                // A handler that returns false for a name leaves the message
                                // unanswered, just like an action with a foreign prefix.
                                if (!handled.Item1) return Task.FromResult<JToken>(null);
                                response = new JObject
                                {
                                    ["success"] = true,
                                    ["data"] = handled.Item2 == null ? (JToken)JValue.CreateNull() : JToken.FromObject(handled.Item2)
                                };
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error(title + "操作失败：" + action, ex);
                        // Argument and JSON errors are shown as warnings with the same text the
                        // page receives; JSON errors get a fixed wording in place of the parser's
                        // message.
                        string message = ex is JsonException ? "输入参数格式不正确，请检查数值后重试。" : ex.Message;
                        if (ex is ArgumentException || ex is JsonException) InfoBox.ShowWarning(message);
                        else InfoBox.ShowError(title + "：" + message);
                        response = new JObject { ["success"] = false, ["message"] = message };
                    }
                    // The requestId is copied back so the page can match the reply to its request.
                    if (payload?["requestId"] != null) response["requestId"] = payload["requestId"].DeepClone();
                    // Without a message id, the reply is also pushed as an event named after the
                    // action plus Response, e.g. ProgressiveRateCalculateResponse.
                    if (string.IsNullOrEmpty(id)) pane.SendSafeMessage(action + "Response", response);
                    return Task.FromResult<JToken>(response);
                });
                return pane;
            }
            catch (Exception ex)
            {
                LogHelper.Error("创建" + title + "任务窗格失败", ex);
                InfoBox.ShowError(title + "无法打开：" + ex.Message);
                // If the pane cannot be built, the error is logged and shown, and the caller
                // receives null.
                return null;
            }
        }

        public static Tuple<bool, object> Handled(object data)
        {
            return Tuple.Create(true, data);
        }

        public static Tuple<bool, object> NotHandled()
        {
            return Tuple.Create<bool, object>(false, null);
        }

        /// <summary>读数值；缺省或为空时取 fallback，不是有限数时报参数错误。</summary>
        public static double ReadDouble(JObject payload, string key, double fallback)
        {
            JToken token = payload?[key];
            // Missing values, JSON null and blank strings fall back; everything else is parsed in
            // the invariant culture, so text like "1,5" is rejected.
            if (token == null || token.Type == JTokenType.Null || (token.Type == JTokenType.String && string.IsNullOrWhiteSpace((string)token)))
                return fallback;
            double value;
            if (!double.TryParse(Convert.ToString(token, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)
                || double.IsNaN(value) || double.IsInfinity(value))
                throw new ArgumentException(key + " 不是有效数字。");
            return value;
        }

        public static int ReadDecimals(JObject payload, int fallback)
        {
            // Rounds to the nearest whole number, then clamps to 0–6, e.g. 2.6 becomes 3 and 9
            // becomes 6.
            return Math.Max(0, Math.Min(6, (int)Math.Round(ReadDouble(payload, "decimals", fallback))));
        }

        public static string Format(double value, int decimals)
        {
            // Rounds half away from zero before fixed-point formatting, so 2.5 with 0 decimals
            // prints as 3 rather than 2.
            return Math.Round(value, decimals, MidpointRounding.AwayFromZero).ToString("F" + decimals, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
