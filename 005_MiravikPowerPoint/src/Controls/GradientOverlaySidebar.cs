/*
 * Hosts an HTML panel in a WebView control and routes the page's named requests to static handlers
 * that read or store overlay settings, add a gradient-filled rectangle to the current PowerPoint
 * slide, or undo the last action. Two separate user settings are kept: GradientOverlay, a
 * semicolon-joined string the page saves directly, and GradientOverlayConfig, a camelCase JSON
 * object written only after an overlay is added successfully. Applying is queued on an STA thread
 * through PptStaHandler; the request returns null at once and the outcome arrives later as an
 * ApplyGradientOverlayResponse message. The overlay's bounds come from the box around the selected
 * shapes, else from the stored area when AreaType is "局部", else the whole slide. The defaults
 * "黑白渐变", 30, "全屏", 0, 0, 200, 100 appear in GradientOverlaySettings,
 * GetDefaultGradientOverlaySettings and the payload fallbacks, so they must be changed together.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.PowerPoint.Common;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using FillFormat = Microsoft.Office.Interop.PowerPoint.FillFormat;

namespace Miravik.PowerPoint.Controls
{
    /// <summary>
    /// 幻灯片蒙层配置面板
    /// </summary>
    public class GradientOverlaySidebar
    {
        /// <summary>
        /// Nothing in this class reassigns or modifies it, so HandleGetSettings always returns the
        /// class defaults, serialized with PascalCase names (Template, Opacity, ...) rather than
        /// the camelCase keys of the stored config JSON.
        /// </summary>
        private static GradientOverlaySettings defaultSettings = new GradientOverlaySettings();

        // 定义默认值
        public class GradientOverlaySettings
        {
            /// <summary>
            /// The name must match a case in ApplyGradientTemplate; any other name falls through to
            /// the red one-colour gradient.
            /// </summary>
            public string Template { get; set; } = "黑白渐变";
            /// <summary>
            /// A percentage: ApplyGradientToPPT divides it by 100 and assigns the result to
            /// Fill.Transparency, so 30 becomes 0.3.
            /// </summary>
            public int Opacity { get; set; } = 30;
            /// <summary>
            /// Only the value "局部" makes ApplyGradientToPPT use the
            /// AreaX/AreaY/AreaWidth/AreaHeight rectangle; any other value, this default included,
            /// keeps the full slide.
            /// </summary>
            public string AreaType { get; set; } = "全屏";
            /// <summary>
            /// Area values go straight to Shapes.AddShape, so they use the same units as
            /// PageSetup.SlideWidth and SlideHeight.
            /// </summary>
            public float AreaX { get; set; } = 0;
            public float AreaY { get; set; } = 0;
            public float AreaWidth { get; set; } = 200;
            public float AreaHeight { get; set; } = 100;
        }

        /// <summary>
        /// Loads GradientOverlay.html from the PPTHtml folder under MiravikInfo.CurrentPath,
        /// registers one handler that routes every page request by action name, shows the control
        /// and returns it for the caller to host.
        /// </summary>
        public static UserControl ShowGradientOverlay()
        {
            string xmlPath = Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "GradientOverlay.html");
            WebViewUserControl UC = new WebViewUserControl(xmlPath);

            // The handler's return value is the direct reply to the request; actions that return
            // null reply instead by pushing a separate named message, so the page must listen for
            // those message names.
            UC.RegisterHandler(async (action, payload, id) =>
            {
                switch (action)
                {
                    case "LoadConfig":
                        return await HandleLoadGradientOverlayConfig(payload, UC);
                    case "LoadGradientOverlaySettings":
                        HandleLoadSettings(UC);
                        return null;
                    case "SaveGradientOverlaySettings":
                        HandleSaveSettings(UC, payload);
                        return null;
                    case "GetGradientOverlaySettings":
                        return await HandleGetSettings();
                    case "ApplyGradientOverlay":
                        // Not awaited: it only queues the work on the STA thread, so this case
                        // replies null and the real result comes later as
                        // ApplyGradientOverlayResponse.
                        HandleApplyGradientAsync(payload, UC);
                        return null;
                    case "ResetGradientOverlay":
                        // Reset is a plain undo of the last PowerPoint action, not a delete by
                        // shape name, so it removes the overlay only if nothing else was done
                        // after it was added.
                        return await HandleResetGradient();
                    default:
                        // Unknown action names throw instead of returning null, so a misspelt
                        // action in the page surfaces as an error from the handler.
                        throw new Exception($"未知操作: {action}");
                }
            });

            UC.AddOnReadyActionAsync(async web =>
            {
            });

            UC.Show();
            return UC;
        }

        /// <summary>
        /// Pushes the stored GradientOverlay string, not the JSON config, back to the page as
        /// LoadGradientOverlaySettingsResponse.
        /// </summary>
        private static void HandleLoadSettings(WebViewUserControl form)
        {
            try
            {
                // 从Settings读取参数
                string savedValue = Miravik.PowerPoint.Properties.Settings.Default.GradientOverlay;

                if (string.IsNullOrEmpty(savedValue))
                {
                    // This format holds just template, opacity and area type separated by ';'; the
                    // area rectangle is not part of it, and the page must split the string itself.
                    savedValue = "黑白渐变;30;全屏";
                }

                form.SendSafeMessage("LoadGradientOverlaySettingsResponse", new
                {
                    success = true,
                    value = savedValue
                });
            }
            catch (Exception ex)
            {
                // The error is logged and also answered with success=false, so the page still
                // receives a response message.
                LogHelper.Error("加载幻灯片蒙层设置失败: " + ex.Message);
                form.SendSafeMessage("LoadGradientOverlaySettingsResponse", new { success = false, message = ex.Message });
            }
        }

        

        /// <summary>
        /// Stores the page's value string verbatim with no parsing or format check, so whatever is
        /// saved here is exactly what HandleLoadSettings returns next time.
        /// </summary>
        private static void HandleSaveSettings(WebViewUserControl form, JObject payload)
        {
            try
            {
                string value = payload["value"]?.ToString();
                // A missing, null or empty value throws into the catch below, which replies
                // success=false with that message.
                if (string.IsNullOrEmpty(value))
                {
                    throw new Exception("参数值不能为空");
                }

                // 保存到Settings
                Miravik.PowerPoint.Properties.Settings.Default.GradientOverlay = value;
                // Save writes the user settings to disk; without it the new value would last only
                // for the current session.
                Miravik.PowerPoint.Properties.Settings.Default.Save();

                form.SendSafeMessage("SaveGradientOverlaySettingsResponse",
                    new { success = true, message = "设置已保存" });
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存幻灯片蒙层设置失败: " + ex.Message);
                form.SendSafeMessage("SaveGradientOverlaySettingsResponse",
                    new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Returns the static defaults, not any stored value; there is no await, so the task
        /// completes synchronously.
        /// </summary>
        private static async Task<JToken> HandleGetSettings()
        {
            try
            {
                return JToken.FromObject(defaultSettings);
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取幻灯片蒙层设置失败: " + ex.Message);
                throw new Exception("获取设置失败，请重试");
            }
        }

        /// <summary>
        /// 加载配置的JSON处理方法
        /// </summary>
        /// <param name="payload">请求参数（无实际参数）</param>
        /// <param name="form">当前的WebView用户控件实例（可用于发送消息）</param>
        private static async Task<JToken> HandleLoadGradientOverlayConfig(JToken payload, WebViewUserControl form)
        {
            // Reads the JSON written by SaveGradientOverlayConfig and wraps it as {success, data,
            // message}, substituting defaults when nothing is stored.
            try
            {
                // 从Settings属性中读取配置
                string configJson = Miravik.PowerPoint.Properties.Settings.Default.GradientOverlayConfig ?? "";

                // 处理配置数据（为空则返回默认配置）
                object configData;
                if (string.IsNullOrEmpty(configJson))
                {
                    configData = GetDefaultGradientOverlaySettings();
                }
                else
                {
                    // 解析JSON字符串（这里直接返回解析后的对象）
                    try
                    {
                        // Untyped DeserializeObject yields a JToken (a JObject for an object), so
                        // the stored camelCase keys reach the page unchanged.
                        configData = JsonConvert.DeserializeObject(configJson);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"JSON配置解析失败: {ex.Message}", ex);
                        // Unreadable JSON still yields a usable reply; the stored string itself is
                        // left as is until the next successful apply overwrites it.
                        configData = GetDefaultGradientOverlaySettings(); // 解析失败也用默认值
                    }
                }

                return JToken.FromObject(new { success = true, data = configData, message = "配置加载成功" });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载配置失败: {ex.Message}", ex);
                // Here success stays true and data carries the defaults; only the message text
                // tells the page that loading failed.
                return JToken.FromObject(new { success = true, data = GetDefaultGradientOverlaySettings(), message = "配置加载失败，使用默认配置" });
            }

        }
        
        /// <summary>
        /// 保存配置（转换为JSON方式）
        /// </summary>
        private static void SaveGradientOverlayConfig(
            string template,
            int opacity,
            string areaType,
            float areaX,
            float areaY,
            float areaWidth,
            float areaHeight,
            int previewUpdateDelay)
        {
            // Serializes the applied values as camelCase JSON, the same shape as
            // GetDefaultGradientOverlaySettings, so the config loader returns one shape either
            // way; errors are only logged, so the apply that called this still reports success.
            try
            {
                // 创建配置对象
                var configObj = new
                {
                    template = template ?? "黑白渐变",
                    opacity = opacity,
                    areaType = areaType ?? "全屏",
                    areaX = areaX,
                    areaY = areaY,
                    areaWidth = areaWidth,
                    areaHeight = areaHeight,
                    previewUpdateDelay = previewUpdateDelay
                };

                // 序列化为JSON存入Settings
                string configJson = JsonConvert.SerializeObject(configObj);
                Miravik.PowerPoint.Properties.Settings.Default.GradientOverlayConfig = configJson;
                Miravik.PowerPoint.Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存配置失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 获取默认设置（自包含，不依赖外部对象）
        /// </summary>
        private static object GetDefaultGradientOverlaySettings()
        {
            // These camelCase keys must stay in step with SaveGradientOverlayConfig;
            // previewUpdateDelay is only stored and returned here and plays no part in drawing.
            return new
            {
                template = "黑白渐变",
                opacity = 30,
                areaType = "全屏",
                areaX = 0f,
                areaY = 0f,
                areaWidth = 200f,
                areaHeight = 100f,
                previewUpdateDelay = 0
            };
        }

        /// <summary>
        /// 处理应用渐变
        /// </summary>
        private static async Task<JToken> HandleApplyGradient(JObject payload, WebViewUserControl form)
        {
            // Direct-reply form of the apply path: same parsing, drawing and saving as
            // HandleApplyGradientAsync, but it runs on the calling thread and returns the result
            // instead of posting a message.
            try
            {
                // Each field tries the camelCase key, then the PascalCase key, then the default;
                // for example a payload of {"Opacity":50} finds no "opacity", takes 50 from
                // "Opacity", and fills the other fields with defaults.
                var data = new GradientOverlayData
                {
                    // 前端发送的字段是小写开头的，需要正确映射
                    Template = payload["template"]?.ToString() ?? payload["Template"]?.ToString() ?? "黑白渐变",
                    Opacity = payload["opacity"]?.Value<int>() ?? payload["Opacity"]?.Value<int>() ?? 30,
                    AreaType = payload["areaType"]?.ToString() ?? payload["AreaType"]?.ToString() ?? "全屏",
                    AreaX = payload["areaX"]?.Value<float>() ?? payload["AreaX"]?.Value<float>() ?? 0,
                    AreaY = payload["areaY"]?.Value<float>() ?? payload["AreaY"]?.Value<float>() ?? 0,
                    AreaWidth = payload["areaWidth"]?.Value<float>() ?? payload["AreaWidth"]?.Value<float>() ?? 200,
                    AreaHeight = payload["areaHeight"]?.Value<float>() ?? payload["AreaHeight"]?.Value<float>() ?? 100
                };

                var _previewUpdateDelay = payload["previewUpdateDelay"]?.Value<int>() ??
                                        payload["PreviewUpdateDelay"]?.Value<int>() ?? 0;

                // The config is saved only after the shape is added, so a failed attempt leaves
                // the previously saved config in place.
                bool success = ApplyGradientToPPT(data);

                if (success)
                {
                    SaveGradientOverlayConfig(
                        data.Template,
                        data.Opacity,
                        data.AreaType,
                        data.AreaX,
                        data.AreaY,
                        data.AreaWidth,
                        data.AreaHeight,
                        _previewUpdateDelay);
                    // The user sees an InfoBox message in addition to the reply sent to the page.
                    InfoBox.ShowInfo("幻灯片蒙层已成功应用！");
                }
                else
                {
                    InfoBox.ShowInfo("应用幻灯片蒙层失败");
                }

                return JToken.FromObject(new
                {
                    success = success,
                    message = success ? "幻灯片蒙层已成功应用！" : "应用幻灯片蒙层失败"
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用渐变失败: " + ex.Message);
                return JToken.FromObject(new
                {
                    success = false,
                    message = "应用渐变失败: " + ex.Message
                });
            }
        }

        /// <summary>
        /// Everything inside the lambda, parsing included, runs through PptStaHandler; both the
        /// success and the error path send ApplyGradientOverlayResponse, so the page gets an answer
        /// either way.
        /// </summary>
        private static void HandleApplyGradientAsync(JObject payload, WebViewUserControl form )
        {
            // 在STA线程上应用渐变
            PptStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    var data = new GradientOverlayData
                    {
                        // 前端发送的字段是小写开头的，需要正确映射
                        Template = payload["template"]?.ToString() ?? payload["Template"]?.ToString() ?? "黑白渐变",
                        Opacity = payload["opacity"]?.Value<int>() ?? payload["Opacity"]?.Value<int>() ?? 30,
                        AreaType = payload["areaType"]?.ToString() ?? payload["AreaType"]?.ToString() ?? "全屏",
                        AreaX = payload["areaX"]?.Value<float>() ?? payload["AreaX"]?.Value<float>() ?? 0,
                        AreaY = payload["areaY"]?.Value<float>() ?? payload["AreaY"]?.Value<float>() ?? 0,
                        AreaWidth = payload["areaWidth"]?.Value<float>() ?? payload["AreaWidth"]?.Value<float>() ?? 200,
                        AreaHeight = payload["areaHeight"]?.Value<float>() ?? payload["AreaHeight"]?.Value<float>() ?? 100
                    };

                    // Read only so it can be written into the saved config; it has no effect on
                    // the shape that is drawn.
                    var _previewUpdateDelay = payload["previewUpdateDelay"]?.Value<int>() ??
                                            payload["PreviewUpdateDelay"]?.Value<int>() ?? 0;

                    bool success = ApplyGradientToPPT(data);


                    if (success)
                    {
                        SaveGradientOverlayConfig(
                            data.Template,
                            data.Opacity,
                            data.AreaType,
                            data.AreaX,
                            data.AreaY,
                            data.AreaWidth,
                            data.AreaHeight,
                            _previewUpdateDelay);
                        InfoBox.ShowInfo("幻灯片蒙层已成功应用！");
                    }
                    else
                    {
                        InfoBox.ShowInfo("应用幻灯片蒙层失败");
                    }
                    // The reply carries the same text shown in the InfoBox above.
                    form.SendSafeMessage("ApplyGradientOverlayResponse",
                new
                {
                    success = success,
                    message = success ? "幻灯片蒙层已成功应用！" : "应用幻灯片蒙层失败"
                });

                }
                catch (Exception ex)
                {
                    LogHelper.Error($"应用渐变失败: {ex.Message}", ex);

                    // ApplyGradientToPPT catches its own errors and returns false, so exceptions
                    // reaching here come from payload reading, such as a value that cannot convert
                    // to a number, or from the code after it.
                    InfoBox.ShowInfo($"应用渐变失败: {ex.Message}");
                    //  返回错误信息
                    form.SendSafeMessage("ApplyGradientOverlayResponse",
                new
                {
                    success = false,
                    message = $"应用渐变失败: {ex.Message}"
                });
                }
            });

        }

        /// <summary>
        /// Activate brings PowerPoint to the foreground so that SendWait's Ctrl+Z goes to it;
        /// success only means the keystroke was sent, not that anything was undone.
        /// </summary>
        private static async Task<JToken> HandleResetGradient()
        {
            try
            {
                PptHandler.Instance.pptApp.Activate();
                System.Windows.Forms.SendKeys.SendWait("^z");
                return JToken.FromObject(new { success = true, message = "已执行撤销操作" });
            }
            catch (Exception ex)
            {
                LogHelper.Error("执行撤销失败: " + ex.Message);
                return JToken.FromObject(new { success = false, message = "执行撤销失败: " + ex.Message });
            }
        }

        /// <summary>
        /// Adds one new rectangle per call without touching earlier overlays, so repeated applies
        /// stack; every failure is logged and returned as false instead of thrown.
        /// </summary>
        private static bool ApplyGradientToPPT(GradientOverlayData data)
        {
            try
            {
                Application pptApp = PptHandler.Instance.pptApp;

                var activewindow = pptApp.ActiveWindow;

                // The null-conditional chain covers a missing window, a view or no slide in view;
                // any of these ends the call with false before a shape is created.
                if (activewindow?.View?.Slide == null)
                {
                    LogHelper.Warning("无法获取当前幻灯片");
                    return false;
                }

                Slide slide = activewindow.View.Slide as Slide;
                Selection selection = activewindow.Selection;

                // 默认使用整张幻灯片
                float left = 0f;
                float top = 0f;
                // Starting bounds cover the whole slide; the selection or the stored area below
                // may replace them.
                float width = pptApp.ActivePresentation.PageSetup.SlideWidth;
                float height = pptApp.ActivePresentation.PageSetup.SlideHeight;
                bool usedSelection = false;

                // 如果选中了形状，根据选中内容确定范围
                if (selection != null && selection.Type == PpSelectionType.ppSelectionShapes)
                {
                    try
                    {
                        // If no shape range can be obtained, the whole-slide bounds stay in place.
                        if (PowerPointSelectionGuard.TryGetShapeRange(selection, out var shapeRange))
                        {
                            // Sentinel values: the first shape that is read replaces all four of
                            // them.
                            float minLeft = float.MaxValue;
                            float minTop = float.MaxValue;
                            float maxRight = float.MinValue;
                            float maxBottom = float.MinValue;

                            // ShapeRange is a 1-based COM collection, hence 1 to Count inclusive.
                            for (int i = 1; i <= shapeRange.Count; i++)
                            {
                                try
                                {
                                    // A shape whose properties throw is skipped and the box covers
                                    // the rest; for shapes at (10,20) 100×50 and (50,5) 40×30, min
                                    // left 10, min top 5, max right 110 and max bottom 70 give a
                                    // box at (10,5) of 100×65.
                                    var shape = shapeRange[i];
                                    float shapeLeft = shape.Left;
                                    float shapeTop = shape.Top;
                                    float shapeRight = shapeLeft + shape.Width;
                                    float shapeBottom = shapeTop + shape.Height;

                                    if (shapeLeft < minLeft) minLeft = shapeLeft;
                                    if (shapeTop < minTop) minTop = shapeTop;
                                    if (shapeRight > maxRight) maxRight = shapeRight;
                                    if (shapeBottom > maxBottom) maxBottom = shapeBottom;
                                }
                                catch { }
                            }

                            // Stays false when every shape failed to read, because the sentinels
                            // were never replaced; then the whole slide is kept.
                            if (minLeft < float.MaxValue && minTop < float.MaxValue)
                            {
                                left = minLeft;
                                top = minTop;
                                width = maxRight - minLeft;
                                height = maxBottom - minTop;
                                usedSelection = true;
                            }
                        }
                    }
                    catch (Exception ex) 
                    {
                        LogHelper.Warning($"获取选中范围失败: {ex.Message}，将使用整张幻灯片");
                    }
                }

                // 如果不在选中范围上应用，则按用户设置的范围
                if (!usedSelection && data.AreaType == "局部")
                {
                    // Reached only when the selection gave no bounds; the stored values are used
                    // as they are, with no clamping to the slide.
                    left = data.AreaX;
                    top = data.AreaY;
                    width = data.AreaWidth;
                    height = data.AreaHeight;
                }

                var shapeOverlay = slide.Shapes.AddShape(
                    MsoAutoShapeType.msoShapeRectangle,
                    left, top, width, height);

                // The "GradientOverlay" prefix is what RemoveExistingGradientOverlay matches with
                // StartsWith; the Ticks suffix keeps the names of successive overlays distinct.
                shapeOverlay.Name = "GradientOverlay" + DateTime.Now.Ticks.ToString();
                shapeOverlay.Line.Visible = MsoTriState.msoFalse;
                shapeOverlay.LockAspectRatio = MsoTriState.msoFalse;

                // The fill is made visible before the gradient and then Transparency (Opacity /
                // 100) are set on it.
                FillFormat fill = shapeOverlay.Fill;
                fill.Visible = MsoTriState.msoTrue;

                // 应用渐变模板
                ApplyGradientTemplate(fill, data.Template);

                // 设置透明度
                fill.Transparency = data.Opacity / 100f;

                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用渐变失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Each named colour template sets a vertical two-colour gradient, variant 1, from that
        /// colour to white; "渐变" and any unmatched name, null included, get a horizontal one-colour
        /// red gradient with degree 1.0.
        /// </summary>
        private static void ApplyGradientTemplate(FillFormat fill, string template)
        {
            switch (template)
            {
                case "黑白渐变":
                    fill.TwoColorGradient(MsoGradientStyle.msoGradientVertical, 1);
                    // ColorTranslator.ToOle converts the Color to the OLE colour integer that
                    // Office's RGB property expects.
                    fill.ForeColor.RGB = ColorTranslator.ToOle(Color.Black);
                    fill.BackColor.RGB = ColorTranslator.ToOle(Color.White);
                    break;
                case "品牌橙":
                    fill.TwoColorGradient(MsoGradientStyle.msoGradientVertical, 1);
                    fill.ForeColor.RGB = ColorTranslator.ToOle(Color.FromArgb(255, 87, 34)); // 橙色
                    fill.BackColor.RGB = ColorTranslator.ToOle(Color.White);
                    break;
                case "蓝色渐变":
                    fill.TwoColorGradient(MsoGradientStyle.msoGradientVertical, 1);
                    fill.ForeColor.RGB = ColorTranslator.ToOle(Color.FromArgb(34, 119, 255));
                    fill.BackColor.RGB = ColorTranslator.ToOle(Color.White);
                    break;
                case "绿色渐变":
                    fill.TwoColorGradient(MsoGradientStyle.msoGradientVertical, 1);
                    fill.ForeColor.RGB = ColorTranslator.ToOle(Color.FromArgb(39, 174, 96));
                    fill.BackColor.RGB = ColorTranslator.ToOle(Color.White);
                    break;
                case "紫色渐变":
                    fill.TwoColorGradient(MsoGradientStyle.msoGradientVertical, 1);
                    fill.ForeColor.RGB = ColorTranslator.ToOle(Color.FromArgb(142, 68, 173));
                    fill.BackColor.RGB = ColorTranslator.ToOle(Color.White);
                    break;
                case "红色渐变":
                    fill.TwoColorGradient(MsoGradientStyle.msoGradientVertical, 1);
                    fill.ForeColor.RGB = ColorTranslator.ToOle(Color.FromArgb(231, 76, 60));
                    fill.BackColor.RGB = ColorTranslator.ToOle(Color.White);
                    break;
                case "渐变":
                default:
                    fill.OneColorGradient(MsoGradientStyle.msoGradientHorizontal, 1, 1.0f);
                    fill.ForeColor.RGB = ColorTranslator.ToOle(Color.Red);
                    break;
            }
        }

        /// <summary>
        /// Deletes every shape on the current slide whose name starts with "GradientOverlay", which
        /// covers all overlays named by ApplyGradientToPPT and any other shape with that prefix;
        /// errors are logged, not thrown.
        /// </summary>
        private static void RemoveExistingGradientOverlay()
        {
            try
            {
                var activewindow = PptHandler.Instance.pptApp.ActiveWindow;
                if (activewindow?.View?.Slide == null) return;
                Slide slide = activewindow.View.Slide as Slide;

                // Walks from the last index down because each delete shifts later indexes; a
                // forward loop would skip the shape after every deleted one.
                for (int i = slide.Shapes.Count; i >= 1; i--)
                {
                    Shape shape = slide.Shapes[i];
                    if (shape.Name.StartsWith("GradientOverlay"))
                    {
                        shape.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("删除幻灯片蒙层失败: " + ex.Message);
            }
        }

        /// <summary>
        /// One parsed apply request with the same fields as GradientOverlaySettings; the apply
        /// handlers fill it from the payload or its fallbacks.
        /// </summary>
        public class GradientOverlayData
        {
            public string Template { get; set; }
            public int Opacity { get; set; }
            public string AreaType { get; set; }
            public float AreaX { get; set; }
            public float AreaY { get; set; }
            public float AreaWidth { get; set; }
            public float AreaHeight { get; set; }
        }
    }
}
