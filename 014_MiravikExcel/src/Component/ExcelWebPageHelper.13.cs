/*
 * Answers the web page's request for the comment tool's settings. It reads the JSON string stored
 * in the application's user settings and parses it. When that string is empty or fails to parse,
 * it uses the built-in defaults instead. The result is pushed to the page as a ConfigLoaded
 * message and is also returned to the caller. Any failure still reports success true with the
 * default settings, so the page always receives a usable configuration.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Miravik.Common;
using FormsCtrl = Miravik.Mix.Controls;
using Microsoft.Office.Interop.Excel;
using Color = System.Drawing.Color;
using Newtonsoft.Json.Linq;
using Miravik.Mix.Common;
using Excel = Microsoft.Office.Interop.Excel;
using Miravik.Model;

namespace Miravik.Excel.Component
{
    /// <summary>
    /// 批注设置持久化。
    /// </summary>
    public partial class ExcelWebPageHelper
    {
        /// <summary>
        /// 处理 LoadCommentConfig 请求。
        /// </summary>
        /// <param name="form">宿主 WebView 表单。</param>
        /// <param name="payload">前端传入的请求数据。</param>
        /// <returns>异步操作结果。</returns>
        public static async Task<JToken> LoadCommentConfig(Miravik.Mix.WebViewUserControl form, JToken? payload)
        {
            try
            {
                LogHelper.Info("=== LoadCommentConfig 开始处理 ===");
                LogHelper.Info($"收到的payload: {payload}");
                
                // 只读取批注工具的配置字段
                string configJson = Miravik.Excel.Properties.Settings.Default.CommentConfig ?? "";
                
                // Declared dynamic so it can hold either the parsed JSON tree or the default
                // settings object, whichever branch runs.
                dynamic settings;
                if (!string.IsNullOrEmpty(configJson))
                {
                    try
                    {
                        // Without a target type the JSON is parsed into a generic token tree, so
                        // the saved fields pass through to the page as they were stored.
                        settings = Newtonsoft.Json.JsonConvert.DeserializeObject(configJson);
                        LogHelper.Info("成功加载已保存的批注工具配置");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"JSON配置解析失败: {ex.Message}", ex);
                        // A malformed saved string is logged and replaced by the defaults rather
                        // than failing the whole request.
                        settings = GetDefaultCommentSettings();
                    }
                }
                else
                {
                    LogHelper.Info("没有找到保存的批注工具配置，使用默认配置");
                    settings = GetDefaultCommentSettings();
                }
                
                var result = new { success = true, config = settings, message = "配置加载成功" };
                
                // The page gets the result as a ConfigLoaded message as well as through the return
                // value.
                form.SendSafeMessage("ConfigLoaded", result);
                return JToken.FromObject(result);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载批注工具配置失败: {ex.Message}", ex);
                // Even when loading fails, the reply keeps success true and carries the defaults,
                // so the page falls back instead of showing an error.
                var result = new { success = true, config = GetDefaultCommentSettings(), message = "配置加载失败，使用默认配置" };
                form.SendSafeMessage("ConfigLoaded", result);
                return JToken.FromObject(result);
            }
        }
    }
}
