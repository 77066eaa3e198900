/*
 * Hosts an HTML page in a WebViewUserControl and answers its messages: applying a combined entry
 * or exit animation to PowerPoint shapes, saving the S-shape entry settings, and loading them
 * back. Apply requests are queued onto the STA thread through PptStaHandler. Their outcome goes
 * back to the page later as an "ApplyCombineMotionResponse" message, while save and load answer
 * straight from the handler's return value. Settings are stored as one JSON string in
 * Settings.Default.CombineMotionConfig. Loading falls back to built-in defaults when that string
 * is empty or cannot be parsed.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.PowerPoint.Common;
using Miravik.PowerPoint.Component.Motion;
using Miravik.PowerPoint.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Core;
using IO = System.IO;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PPT = Microsoft.Office.Interop.PowerPoint;

namespace Miravik.PowerPoint.Component
{
    /// <summary>
    /// 组合动画组件
    /// </summary>
    public class CombineMotion
    {
        /// <summary>
        /// Holds the most recently created control; each call to ShowCombineMotion replaces it.
        /// </summary>
        private static WebViewUserControl currentForm = null;

        /// <summary>
        /// 显示组合动画
        /// </summary>
        public static UserControl ShowCombineMotion()
        {
            // The page is resolved under the PPTHtml folder below MiravikInfo.CurrentPath.
            string Path = IO.Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "CombineMotion.html");
            var form = new WebViewUserControl(Path);
            currentForm = form;

            // Every action from the page passes through this handler, and the returned token is
            // the direct reply for that action.
            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    switch (action)
                    {
                        case "ApplyCombineMotion":
                            // The apply work is queued rather than awaited, so null is returned
                            // here and the real result arrives later as an
                            // ApplyCombineMotionResponse message; only exceptions thrown before
                            // queuing reach the catch below.
                            HandleApplyCombineMotionAsync(payload, form);
                            return null;

                        case "SaveSShapeSettings":
                            // SaveSShapeSettings catches and logs its own exceptions, so they
                            // never reach the catch below and this reply is built once it returns.
                            SaveSShapeSettings(payload);
                            return JToken.FromObject(new { success = true, message = "设置已保存" });

                        case "LoadConfig":
                            return HandleLoadCombineMotionConfig(payload, form);

                        default:
                            // An unrecognised action is turned into a failure reply by the catch
                            // below instead of escaping the handler.
                            throw new Exception($"未知操作: {action}");
                    }
                }
                catch (Exception ex)
                {
                    // Any exception becomes a success=false reply carrying the exception message,
                    // so the page always gets an answer.
                    LogHelper.Error($"组合动画操作失败: {action}", ex);
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = ex.Message
                    });
                }
            });

            return form;
        }

        #region 应用组合动画

        /// <summary>
        /// 处理应用组合动画
        /// </summary>
        private static void HandleApplyCombineMotionAsync(JObject data, WebViewUserControl form)
        {
            // animationType picks the category (1 entry, 2 exit) and animationName picks the
            // effect within it; missing keys fall back to the defaults on each line, but a value
            // of the wrong JSON type makes its cast throw.
            int animationType = (int?)data["animationType"] ?? 0;
            string animationName = (string)data["animationName"] ?? "";

            string enterType = (string)data["enterType"] ?? "bow";
            float duration = (float?)data["duration"] ?? 0.25f;
            float delay = (float?)data["delay"] ?? 0f;
            bool flipEvenRows = (bool?)data["flipEvenRows"] ?? true;
            // The apply request carries the effect under the key animationTypeValue, while the
            // saved settings store it under animationType.
            string animationTypeValue = (string)data["animationTypeValue"] ?? "fade";

            // 根据动画ID调用相应方法
            switch (animationType)
            {
                // Both names map to the same S-shape entry routine; enterType is passed on to
                // choose the path style.
                case 1: // 入场动画
                    if (animationName == "S型入场" || animationName == "蛇型入场")
                    {
                        ApplySShapeEnterAnimation(form, enterType, duration, delay, flipEvenRows, animationTypeValue);
                        return;
                    }
                    break;

                // The exit category recognises only this one name, which runs the sequential rise
                // animation.
                case 2: // 退出动画
                    if (animationName == "依次向上")
                    {
                        ApplySequentialRiseAnimation(form);
                        return;
                    }
                    break;
            }

            // Reached when the category is neither 1 nor 2 or the name does not match its
            // category, for example animationType 2 with name "S型入场".
            InfoBox.ShowInfo($"未知的动画类型: {animationName}");
            form.SendSafeMessage("ApplyCombineMotionResponse", new
            {
                success = false,
                message = $"未知的动画类型: {animationName}"
            });
        }

        /// <summary>
        /// 应用S型入场动画
        /// </summary>
        private static void ApplySShapeEnterAnimation(WebViewUserControl form, string enterType,
            float duration, float delay, bool flipEvenRows, string animationTypeValue)
        {
            // Returns at once; all checks and the animation run later on the STA thread, and every
            // outcome is reported through SendSafeMessage. Guards that throw end in the catch at
            // the bottom, while guards that return send their own user-facing failure message.
            PptStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    // 显式使用 Microsoft.Office.Interop.PowerPoint.Application
                    PPT.Application app = PptStaHandler.Instance.GetApplication();

                    if (app == null || app.ActivePresentation == null)
                    {
                        throw new InvalidOperationException("PowerPoint未初始化");
                    }

                    DocumentWindow window = app.ActiveWindow;
                    if (window == null || window.View == null)
                    {
                        throw new InvalidOperationException("没有活动窗口");
                    }

                    // 显式使用 PPT.Selection
                    PPT.Selection selection = window.Selection;
                    // Rejecting non-shape selections here keeps the slide and ShapeRange lookups
                    // below from running on text or slide selections.
                    if (selection.Type != PpSelectionType.ppSelectionShapes)
                    {
                        InfoBox.ShowInfo("请先选中要应用动画的对象");
                        form.SendSafeMessage("ApplyCombineMotionResponse", new
                        {
                            success = false,
                            message = "请先选中要应用动画的对象"
                        });
                        return;
                    }


                    // 显式使用 PPT.Slide
                    PPT.Slide currentSlide = (PPT.Slide)window.View.Slide;

                    if (currentSlide == null)
                    {
                        throw new InvalidOperationException("没有当前幻灯片");
                    }

                    // 显式使用 PPT.ShapeRange
                    if (!PowerPointSelectionGuard.TryGetShapeRange(selection, out PPT.ShapeRange selectedShapeRange))
                    {
                        // A selection that cannot be read as a ShapeRange is reported to the user
                        // rather than thrown.
                        InfoBox.ShowInfo("无法读取当前图形选区，请重新选择图形后再试");
                        form.SendSafeMessage("ApplyCombineMotionResponse", new
                        {
                            success = false,
                            message = "无法读取当前图形选区，请重新选择图形后再试"
                        });
                        return;
                    }

                    if (selectedShapeRange.Count == 0)
                    {
                        InfoBox.ShowInfo("请先选中要应用动画的对象");
                        form.SendSafeMessage("ApplyCombineMotionResponse", new
                        {
                            success = false,
                            message = "请先选中要应用动画的对象"
                        });
                        return;
                    }

                    // 获取选中的Shape对象
                    List<PPT.Shape> shapes = new List<PPT.Shape>();

                    // PowerPoint collections are 1-based, so three selected shapes are read at
                    // indices 1, 2 and 3, in selection order.
                    for (int i = 1; i <= selectedShapeRange.Count; i++)
                    {
                        shapes.Add(selectedShapeRange[i]);
                    }

                    // Starts as msoTrue so that, if reading the current visibility fails, the
                    // finally block still makes the window visible again.
                    MsoTriState oldVisible = MsoTriState.msoTrue;
                    try
                    {
                        // The application is hidden while the animations are added; failing to
                        // read or change visibility is ignored so that it cannot stop the
                        // animation.
                        oldVisible = app.Visible;
                        app.Visible = MsoTriState.msoFalse;
                    }
                    catch
                    {
                    }

                    try
                    {
                        // The returned count is how many shapes SPathEntry reports as animated,
                        // which can be fewer than shapes.Count.
                        int successCount = SPathEntry.ApplyAnimation(shapes, currentSlide, enterType,
                            duration, delay, flipEvenRows, animationTypeValue);

                        // An enterType of "s" is labelled 蛇形, and any other value, including the
                        // default "bow", is labelled 弓形.
                        InfoBox.ShowInfo($"成功为 {successCount} 个对象应用{(enterType == "s" ? "蛇形" : "弓形")}入场动画");
                        form.SendSafeMessage("ApplyCombineMotionResponse", new
                        {
                            success = true,
                            message = $"成功为 {successCount} 个对象应用{(enterType == "s" ? "蛇形" : "弓形")}入场动画"
                        });
                    }
                    finally
                    {
                        try
                        {
                            // Runs even when ApplyAnimation throws, so visibility is restored
                            // before the exception reaches the outer catch.
                            app.Visible = oldVisible;
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error("应用S型入场动画失败", ex);
                    InfoBox.ShowInfo($"应用动画失败: {ex.Message}");
                    form.SendSafeMessage("ApplyCombineMotionResponse", new
                    {
                        success = false,
                        message = ex.Message
                    });
                }
            });
        }


        /// <summary>
        /// 应用依次升起动画
        /// </summary>
        private static void ApplySequentialRiseAnimation(WebViewUserControl form)
        {
            // No selection checks are made here; the success message is sent only if
            // PathAnimation.ApplySequentialRiseAnimation returns without throwing.
            PptStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    PathAnimation.ApplySequentialRiseAnimation();
                    form.SendSafeMessage("ApplyCombineMotionResponse", new
                    {
                        success = true,
                        message = "成功应用依次升起动画"
                    });
                }
                catch (Exception ex)
                {
                    LogHelper.Error("应用依次升起动画失败", ex);
                    InfoBox.ShowInfo($"应用动画失败: {ex.Message}");
                    form.SendSafeMessage("ApplyCombineMotionResponse", new
                    {
                        success = false,
                        message = ex.Message
                    });
                }
            });
        }

        #endregion

        #region 设置管理

        /// <summary>
        /// 保存S型动画设置
        /// </summary>
        private static void SaveSShapeSettings(JObject data)
        {
            // The fields and defaults match those in HandleApplyCombineMotionAsync, except that
            // the effect is read from the key animationType.
            try
            {
                string enterType = (string)data["enterType"] ?? "bow";
                float duration = (float?)data["duration"] ?? 0.25f;
                float delay = (float?)data["delay"] ?? 0f;
                bool flipEvenRows = (bool?)data["flipEvenRows"] ?? true;
                string animationTypeValue = (string)data["animationType"] ?? "fade";

                // These property names become the JSON keys, and HandleLoadCombineMotionConfig
                // sends them back to the page unchanged.
                var settings = new
                {
                    enterType = enterType,
                    duration = duration,
                    delay = delay,
                    flipEvenRows = flipEvenRows,
                    animationType = animationTypeValue
                };

                string jsonSettings = JsonConvert.SerializeObject(settings);
                // The assignment alone changes only the in-memory value; Save is what writes the
                // user settings to disk.
                Settings.Default.CombineMotionConfig = jsonSettings;
                Settings.Default.Save();

                LogHelper.Info($"保存S型入场设置成功: {jsonSettings}");
                InfoBox.ShowInfo("设置已保存");
            }
            catch (Exception ex)
            {
                // Failures are only logged; the user sees no message, and the caller still replies
                // success.
                LogHelper.Error($"保存S型入场设置失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 加载组合动画配置
        /// </summary>
        private static JToken HandleLoadCombineMotionConfig(JToken payload, WebViewUserControl form)
        {
            // The stored JSON is not checked against any schema, so whatever keys were saved are
            // handed to the page as they are.
            try
            {
                LogHelper.Info("=== LoadConfig 开始处理 ===");

                // 从 Settings 加载 JSON 字符串并反序列化为对象
                string jsonSettings = Settings.Default.CombineMotionConfig ?? "";

                object configToSend;

                // An empty or missing stored string means nothing has been saved yet, so the
                // defaults are sent.
                if (!string.IsNullOrEmpty(jsonSettings))
                {
                    try
                    {
                        // Without a target type this yields a generic JSON object tree, which is
                        // serialized back into the reply's data field.
                        var loadedSettings = JsonConvert.DeserializeObject(jsonSettings);
                        configToSend = loadedSettings;
                        LogHelper.Info("成功加载已保存的配置");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"JSON配置解析失败: {ex.Message}", ex);
                        // A corrupt stored string is treated like a missing one, and the defaults
                        // are sent instead.
                        configToSend = GetDefaultCombineMotionSettings();
                    }
                }
                else
                {
                    LogHelper.Info("没有找到保存的配置，使用默认配置");
                    configToSend = GetDefaultCombineMotionSettings();
                }

                // 返回 LoadConfig 响应
                return JToken.FromObject(new
                {
                    success = true,
                    data = configToSend,
                    message = "配置加载成功"
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载配置失败: {ex.Message}", ex);
                // Even this outer failure replies success=true with the defaults, so the page
                // always receives a usable configuration.
                return JToken.FromObject(new
                {
                    success = true,
                    data = GetDefaultCombineMotionSettings(),
                    message = "配置加载失败，使用默认配置"
                });
            }
        }

        /// <summary>
        /// 获取默认组合动画设置
        /// </summary>
        private static object GetDefaultCombineMotionSettings()
        {
            // These values match the fallbacks used when parsing apply and save requests: bow,
            // 0.25 duration, 0 delay, flipEvenRows true, fade.
            return new
            {
                enterType = "bow",
                duration = 0.25f,
                delay = 0f,
                flipEvenRows = true,
                animationType = "fade"
            };
        }

        #endregion
    }
}
