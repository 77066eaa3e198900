/*
 * Hosts the design-template web page and carries out its requests on the active PowerPoint
 * presentation: reading and saving the "width;height" setting, reading the slide size, applying a
 * new size, and restoring the first size that was read. ShowDesignTemplate registers one handler
 * that dispatches on the action name. Load and Save reply by posting a separate response message.
 * The three slide-size actions run their COM work on the PptStaHandler thread and return their
 * result directly. The size captured on the first read is kept in static fields shared by every
 * panel instance. A restore therefore only works after GetCurrentSlideSize has run at least once
 * in the process.
 */
using Miravik.Common;
using Miravik.Mix;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Mix.Controls;

namespace Miravik.PowerPoint.Controls
{
    /// <summary>
    /// 设计模板面板类
    /// 管理设计模板相关的界面和操作
    /// </summary>
    public class DesignTemplatePanel
    {
        // 记录原始尺寸
        static float originalWidth = 0;
        /// <summary>
        /// A value of 0 in both fields means no original size has been captured yet;
        /// HandleGetCurrentSlideSize fills them once.
        /// </summary>
        static float originalHeight = 0;
        /// <summary>
        /// The unit recorded with each history entry.
        /// </summary>
        static string currentUnitWidth = "px";

        // 历史记录
        static List<(float width, float height, string unit)> history = new List<(float width, float height, string unit)>();
        /// <summary>
        /// The history list keeps the newest entry first and is capped at this many entries by
        /// AddToHistory.
        /// </summary>
        const int MaxHistory = 5;

        /// <summary>
        /// 显示设计模板面板
        /// </summary>
        /// <returns>UserControl 实例</returns>
        public static UserControl ShowDesignTemplate()
        {
            // 构建设计模板 HTML 页面的完整路径
            string htmlPath = Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "DesignTemplate.html");


            // 创建 WebViewUserControl - 承载设计模板设置的 HTML 页面
            var form = new WebViewUserControl(htmlPath);

            // 注册消息处理器 - 处理来自 Web 页面的 JavaScript 调用
            // 包括模板设置、应用尺寸、恢复原始尺寸等操作
            form.RegisterHandler(async (action, payload, id) =>
            {
                // Load and Save send their replies through SendSafeMessage and then fall through
                // to return null. The size actions return their JSON as the handler's result.
                switch (action)
                {
                    case "LoadDesignTemplateSettings":
                        LogHelper.Info("设计模板 - 加载设置");

                        HandleLoadSettings(form);

                        break;
                    case "SaveDesignTemplateSettings":
                        LogHelper.Info($"设计模板 - 保存设置: {payload}");
                        HandleSaveSettings(form, payload);
                        break;
                    case "GetCurrentSlideSize":
                        LogHelper.Info("设计模板 - 获取当前幻灯片尺寸");
                        // GetAwaiter().GetResult() completes the handler inside the STA delegate,
                        // so every PowerPoint COM call happens on that thread.
                        var getCurrentSizeResult = await PptStaHandler.Instance.InvokeOnSTAAsync(() => HandleGetCurrentSlideSize().GetAwaiter().GetResult());
                        return getCurrentSizeResult;
                    case "ApplySlideSize":
                        LogHelper.Info($"设计模板 - 应用幻灯片尺寸: 宽度={payload["width"]}, 高度={payload["height"]}");
                        // 将 PPT 操作委托给 PptStaHandler 线程处理，避免跨线程 COM 访问
                        var applySizeResult = await PptStaHandler.Instance.InvokeOnSTAAsync(() => HandleApplySlideSize(payload, form).GetAwaiter().GetResult());
                        return applySizeResult;
                    case "RestoreSlideSize":
                        LogHelper.Info("设计模板 - 恢复原始尺寸");
                        // 将 PPT 操作委托给 PptStaHandler 线程处理，避免跨线程 COM 访问
                        var restoreResult = await PptStaHandler.Instance.InvokeOnSTAAsync(() => HandleRestoreSlideSize(form).GetAwaiter().GetResult());
                        return restoreResult;
                    default:
                        // An unknown action is thrown out of the handler rather than turned into a
                        // failure reply.
                        throw new Exception("未知操作: " + action);
                }
                return null;
            });

            // The ready callback is registered but has an empty body.
            form.AddOnReadyActionAsync(async (web) =>
            {
            });

            // 显示 WebView 用户控件
            form.Show();

            // 返回 UserControl 实例
            return form;
        }

        private static void HandleLoadSettings(WebViewUserControl form)
        {
            try
            {
                string savedValue = Properties.Settings.Default.DesignTemplate;
                if (string.IsNullOrEmpty(savedValue))
                {
                    // An empty setting falls back to 960;720 before it is sent, so the page always
                    // receives a "width;height" string on success.
                    savedValue = "960;720";
                }

                LogHelper.Info($"读取设计模板设置: {savedValue}");
                form.SendSafeMessage("LoadDesignTemplateSettingsResponse", new
                {
                    success = true,
                    data = savedValue
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载设计模板设置失败: {ex.Message}");
                form.SendSafeMessage("LoadDesignTemplateSettingsResponse", new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        private static void HandleSaveSettings(WebViewUserControl form, JObject payload)
        {
            try
            {
                string value = payload["value"]?.ToString();
                // A missing or empty "value" goes to the catch below and is reported as a failed
                // save.
                if (string.IsNullOrEmpty(value))
                {
                    throw new Exception("参数值不能为空");
                }

                Properties.Settings.Default.DesignTemplate = value;
                Properties.Settings.Default.Save();
                LogHelper.Info($"保存设计模板设置: {value}");
                form.SendSafeMessage("SaveDesignTemplateSettingsResponse", new
                {
                    success = true,
                    message = "设置已保存"
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存设计模板设置失败: {ex.Message}");
                form.SendSafeMessage("SaveDesignTemplateSettingsResponse", new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        private static async Task<JToken> HandleGetCurrentSlideSize()
        {
            try
            {
                // Reading ActivePresentation or PageSetup can throw, for example with no
                // presentation open; the catch below turns that into a generic retry message.
                Presentation presentation = PptHandler.Instance.pptApp.ActivePresentation;
                float currentWidth = presentation.PageSetup.SlideWidth;
                float currentHeight = presentation.PageSetup.SlideHeight;

                // 记录原始尺寸（仅在第一次读取时记录）
                if (originalWidth == 0 && originalHeight == 0)
                {
                    // The size is captured only once. For example, if the first read sees 960x540
                    // and the size is later changed to 1280x720, later reads still report 960x540
                    // as the original.
                    originalWidth = currentWidth;
                    originalHeight = currentHeight;
                }

                return JToken.FromObject(new
                {
                    width = currentWidth,
                    height = currentHeight,
                    originalWidth = originalWidth,
                    originalHeight = originalHeight
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"获取幻灯片尺寸失败: {ex.Message}");
                // The original exception text only goes to the log; callers see the fixed message.
                throw new Exception("获取幻灯片尺寸失败，请重试");
            }
        }

        private static async Task<JToken> HandleApplySlideSize(JObject payload, WebViewUserControl form)
        {
            try
            {
                // A missing field becomes 0 and is rejected by the check below. A value that
                // cannot convert to float throws and is handled by the catch.
                float width = payload["width"]?.Value<float>() ?? 0;
                float height = payload["height"]?.Value<float>() ?? 0;

                if (width <= 0 || height <= 0)
                {
                    // Invalid input shows a dialog and also returns a failure object, without
                    // touching the presentation.
                    InfoBox.ShowInfo("请输入有效的宽度和高度！");
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = "请输入有效的宽度和高度！"
                    });
                }

                Presentation presentation = PptHandler.Instance.pptApp.ActivePresentation;
                // Width is assigned before height, so if the height assignment throws, the width
                // change has already been made.
                presentation.PageSetup.SlideWidth = width;
                presentation.PageSetup.SlideHeight = height;

                // 添加历史记录（使用当前单位）
                AddToHistory(width, height, currentUnitWidth);

                // 保存用户设置到 Settings
                string settingValue = $"{width};{height}";
                // The applied size replaces the saved template, for example "1280;720", so the
                // next LoadDesignTemplateSettings returns it.
                Properties.Settings.Default.DesignTemplate = settingValue;
                Properties.Settings.Default.Save();
                LogHelper.Info($"已保存设计模板参数到设置: {settingValue}");

                InfoBox.ShowInfo("幻灯片尺寸已修改！");

                return JToken.FromObject(new
                {
                    success = true,
                    message = "幻灯片尺寸已修改！"
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"应用幻灯片尺寸失败: {ex.Message}");
                // Errors show a dialog and also return a failure object; nothing is rethrown to
                // the caller.
                InfoBox.ShowInfo($"修改幻灯片尺寸失败: {ex.Message}");
                return JToken.FromObject(new
                {
                    success = false,
                    message = $"修改幻灯片尺寸失败: {ex.Message}"
                });
            }
        }

        private static async Task<JToken> HandleRestoreSlideSize(WebViewUserControl form)
        {
            try
            {
                // Both originals must be positive, which only happens after GetCurrentSlideSize
                // has captured them. Otherwise the restore reports failure.
                if (originalWidth > 0 && originalHeight > 0)
                {
                    Presentation presentation = PptHandler.Instance.pptApp.ActivePresentation;
                    presentation.PageSetup.SlideWidth = originalWidth;
                    presentation.PageSetup.SlideHeight = originalHeight;

                    // 保存恢复后的设置
                    string settingValue = $"{originalWidth};{originalHeight}";
                    Properties.Settings.Default.DesignTemplate = settingValue;
                    Properties.Settings.Default.Save();
                    LogHelper.Info($"已保存恢复后的设计模板参数到设置: {settingValue}");

                    InfoBox.ShowInfo("已恢复为原始尺寸！");

                    return JToken.FromObject(new
                    {
                        success = true,
                        message = "已恢复为原始尺寸！"
                    });
                }
                else
                {
                    InfoBox.ShowInfo("未能获取原始尺寸。");
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = "未能获取原始尺寸。"
                    });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"恢复幻灯片尺寸失败: {ex.Message}");
                InfoBox.ShowInfo($"恢复幻灯片尺寸失败: {ex.Message}");
                return JToken.FromObject(new
                {
                    success = false,
                    message = $"恢复幻灯片尺寸失败: {ex.Message}"
                });
            }
        }

        /// <summary>
        /// Duplicates within 0.01 with the same unit are removed before inserting at the front. For
        /// example, with (960,720,px) already stored, applying 960x720 px again moves that entry to
        /// the front and keeps the count unchanged.
        /// </summary>
        static void AddToHistory(float width, float height, string unit)
        {
            // 删除相同的记录（相同数值和单位）
            history.RemoveAll(x => Math.Abs(x.width - width) < 0.01 && 
                                  Math.Abs(x.height - height) < 0.01 && 
                                  x.unit == unit);

            // 添加新记录到最前面
            history.Insert(0, (width, height, unit));

            // 保持最多5个记录
            if (history.Count > MaxHistory)
            {
                // Insert adds exactly one entry, so dropping the oldest single item keeps the
                // count at MaxHistory.
                history.RemoveAt(history.Count - 1);
            }
        }

        /// <summary>
        /// Divides by the factor for the unit. For example, 960 px with "in" gives 960/96 = 10, and
        /// with "cm" gives about 25.4. Any other unit returns the pixel value unchanged.
        /// </summary>
        static float ConvertUnit(float px, string unit)
        {
            const float PX_PER_CM = 37.795277f;
            const float PX_PER_INCH = 96f;

            switch (unit)
            {
                case "cm":
                    return px / PX_PER_CM;
                case "in":
                    return px / PX_PER_INCH;
                default:
                    return px;
            }
        }

    }
}
