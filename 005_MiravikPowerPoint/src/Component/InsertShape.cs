/*
 * Hosts a local HTML page in a web view and answers its messages: loading the last used shape
 * type, inserting a shape into the presentation, and showing help. An insert request goes through
 * PptStaHandler, where the shape type string picks a rectangle or oval and places it over each
 * selected shape or on the selected slides. After a successful insert, the type is written to the
 * user settings as JSON, and the next LoadConfig reads it back. Whenever that setting is empty or
 * cannot be parsed, a default of normalRectangle is sent instead.
 */
using System;
using System.Windows.Forms;
using Miravik.Mix;
using Miravik.Common;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json.Linq;

namespace Miravik.PowerPoint.Component
{
    public class InsertShape
    {
        /// <summary>
        /// Builds the panel and registers its one message handler before returning it. The handler
        /// switches on the action name, and only LoadConfig sends a value back to the page; every
        /// other action ends with a null reply.
        /// </summary>
        public static UserControl ShowInsertShape()
        {
            // The page is looked up under a PPTHtml folder below MiravikInfo.CurrentPath.
            var url = System.IO.Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "InsertShape.html");
            var form = new WebViewUserControl(url);

            form.RegisterHandler(async (action, payload, id) =>
            {
                switch (action)
                {
                    case "LoadConfig":
                        // The reply is the JSON object built by HandleLoadInsertShapeConfig, which
                        // the page uses to restore its previous choice.
                        return await HandleLoadInsertShapeConfig(payload, form);
                    case "InsertShape":
                        // The insert finishes, including any message boxes it shows, before the
                        // handler returns null to the page.
                        await ProcessInsertShape(payload);
                        break;
                    case "ShowHelp":
                        // Missing payload fields become empty strings. The inner try logs a
                        // failure inside ShowCtrlHelp separately from a failure while reading the
                        // payload, and both paths still reply with null.
                        try
                        {
                            Miravik.Common.LogHelper.Info("收到ShowHelp请求");
                            var helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                            var helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                            var helpContent = payload?["helpContent"]?.Value<string>() ?? "";

                            Miravik.Common.LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");

                            // 显示帮助信息
                            try
                            {
                                Miravik.Common.LogHelper.Info("开始执行HelpManager.ShowCtrlHelp");
                                Miravik.Mix.HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                Miravik.Common.LogHelper.Info("HelpManager.ShowCtrlHelp执行完成");
                            }
                            catch (Exception helpEx)
                            {
                                Miravik.Common.LogHelper.Error($"执行帮助失败: {helpEx.Message}", helpEx);
                            }

                            Miravik.Common.LogHelper.Info("ShowHelp请求处理完成，返回null");
                            return null;
                        }
                        catch (Exception helpEx)
                        {
                            Miravik.Common.LogHelper.Error($"处理帮助请求失败: {helpEx.Message}", helpEx);
                            return null;
                        }

                    default:
                        // Unrecognised actions are only logged with their payload and get the
                        // shared null reply below.
                        Miravik.Common.LogHelper.WriteLog($"未知操作请求: {action},{((object)payload).ToString()}");
                        break;
                }
                return null;
            });

            return form;
        }

        /// <summary>
        /// The whole body runs as a delegate passed to InvokeOnSTAAsync, so the PowerPoint calls
        /// and info boxes happen inside that delegate and the caller awaits its completion.
        /// </summary>
        private static async System.Threading.Tasks.Task ProcessInsertShape(JObject data)
        {
            await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    // A missing or empty shapeType shows a prompt and returns early, so nothing is
                    // inserted and the saved setting is left as it was.
                    var shapeType = data?["shapeType"]?.Value<string>() ?? "";
                    if (string.IsNullOrEmpty(shapeType))
                    {
                        Miravik.Mix.Controls.InfoBox.ShowInfo("请选择要插入的形状类型");
                        return;
                    }

                    // Order matters: the setting is saved only after the insert returns without
                    // throwing. An exception from the insert skips the save and the success box,
                    // and its message is shown to the user instead.
                    InsertShapeToSlide(shapeType);
                    Miravik.Common.LogHelper.WriteLog($"插入形状成功: {shapeType}");
                    SaveInsertShapeConfig(shapeType);
                    Miravik.Mix.Controls.InfoBox.ShowInfo("形状插入成功！");
                }
                catch (Exception ex)
                {
                    Miravik.Common.LogHelper.Error($"插入形状失败: {ex.Message}", ex);
                    Miravik.Mix.Controls.InfoBox.ShowInfo($"插入形状失败: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Works in two modes. With shapes selected, each one gets a new shape with the same bounds
        /// and rotation, and the new shapes become the selection. Otherwise it works on the
        /// selected slides: one slide gets a selected shape, several slides each get an unselected
        /// one.
        /// </summary>
        private static void InsertShapeToSlide(string shapeType)
        {
            var ppt = Miravik.Common.PptHandler.Instance.pptApp;
            var sel = ppt.ActiveWindow.Selection;
            if (sel.Type == PpSelectionType.ppSelectionShapes)
            {
                // New shapes go onto the slide shown in the active window, which is where the
                // selected shapes are.
                var slide = (Slide)ppt.ActiveWindow.View.Slide;
                // If the guard yields no shape range, the method returns without adding anything.
                if (!Miravik.PowerPoint.Common.PowerPointSelectionGuard.TryGetShapeRange(sel, out var shapes))
                {
                    return;
                }
                // The ShapeRange is 1-based, so the new shape made for item i is stored at index i
                // - 1.
                var newNames = new string[shapes.Count];

                for (int i = 1; i <= shapes.Count; i++)
                {
                    var oldShape = shapes[i];
                    Microsoft.Office.Interop.PowerPoint.Shape newShape = null;

                    // In this mode normalRectangle and fullRectangle give the same result: a
                    // rectangle with the old shape's box. For example, a shape at (100, 50) sized
                    // 200×80 gets a rectangle at (100, 50) sized 200×80.
                    if (shapeType == "normalRectangle")
                    {
                        // 矩形边框线
                        newShape = slide.Shapes.AddShape(
                        Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle,
                        oldShape.Left, oldShape.Top, oldShape.Width, oldShape.Height);
                    }
                    else if (shapeType == "fullRectangle")
                    {
                        // 全屏矩形
                        newShape = slide.Shapes.AddShape(
                        Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle,
                        oldShape.Left, oldShape.Top, oldShape.Width, oldShape.Height);
                    }
                    else if (shapeType == "circle")
                    {
                        // 圆形边框线
                        newShape = slide.Shapes.AddShape(
                        Microsoft.Office.Core.MsoAutoShapeType.msoShapeOval,
                        oldShape.Left, oldShape.Top, oldShape.Width, oldShape.Height);
                    }

                    if (newShape != null)
                    {
                        // The outline is hidden and its weight set to zero, so only the default
                        // fill remains visible.
                        if (newShape.Line.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                        {
                            newShape.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                        }


                        newShape.Line.Weight = 0f;
                        // 继承旋转角度（保持原有框框的旋转状态）
                        newShape.Rotation = oldShape.Rotation;

                        // The name is kept so that all new shapes can be selected together through
                        // Shapes.Range after the loop.
                        newNames[i - 1] = newShape.Name;
                    }
                }
                // Replaces the original selection with the shapes just added.
                slide.Shapes.Range(newNames).Select();
            }
            else
            {
                // Without a shape selection, the target slides come from the selection's
                // SlideRange.
                var slidesel = sel.SlideRange;
                // With exactly one slide, the new shape is also selected at the end. The
                // multi-slide branch below adds shapes without selecting them.
                if (sel.SlideRange.Count == 1)
                {
                    // 单张幻灯片处理
                    Microsoft.Office.Interop.PowerPoint.Shape newShape = null;
                    if (shapeType == "normalRectangle")
                    {
                        // 矩形边框线
                        var slideWidth = slidesel[1].Master.Width;
                        // The size and position come from the slide's Master dimensions, not from
                        // the slide itself.
                        var slideHeight = slidesel[1].Master.Height;
                        // The square side is 30% of the shorter master side, and the square is
                        // centred. For a 960×540 master: 540 × 0.3 = 162, left = (960 − 162) / 2 =
                        // 399, top = (540 − 162) / 2 = 189.
                        var minDim1 = Math.Min(slideWidth, slideHeight);
                        var rectSize1 = minDim1 * 0.3;
                        var centerX1 = (slideWidth - rectSize1) / 2;
                        var centerY1 = (slideHeight - rectSize1) / 2;
                        newShape = slidesel[1].Shapes.AddShape(
                        Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle,
                        (float)centerX1, (float)centerY1, (float)rectSize1, (float)rectSize1);
                    }
                    else if (shapeType == "fullRectangle")
                    {
                        // 全屏矩形
                        var slideWidth = slidesel[1].Master.Width;
                        var slideHeight = slidesel[1].Master.Height;
                        // The rectangle starts at the origin and covers the full master width and
                        // height.
                        newShape = slidesel[1].Shapes.AddShape(
                        Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle,
                        0, 0, (float)slideWidth, (float)slideHeight);
                    }
                    else if (shapeType == "circle")
                    {
                        // 圆形边框线
                        var slideWidth = slidesel[1].Master.Width;
                        var slideHeight = slidesel[1].Master.Height;
                        var minDim2 = Math.Min(slideWidth, slideHeight);
                        // The same centred 30% square as the rectangle case, filled with an oval
                        // so the result is a circle.
                        var circleSize = minDim2 * 0.3;
                        var centerX2 = (slideWidth - circleSize) / 2;
                        var centerY2 = (slideHeight - circleSize) / 2;
                        newShape = slidesel[1].Shapes.AddShape(
                        Microsoft.Office.Core.MsoAutoShapeType.msoShapeOval,
                        (float)centerX2, (float)centerY2, (float)circleSize, (float)circleSize);
                    }
                    
                    if (newShape != null)
                    {
                        if (newShape.Line.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                        {
                            newShape.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                        }
                        newShape.Line.Weight = 0f;
                        // Only this single-slide path selects the new shape.
                        newShape.Select();
                    }
                }
                else
                {
                    // Each slide is sized from its own Master, so slides with different masters
                    // can get different sizes and positions.
                    foreach (Microsoft.Office.Interop.PowerPoint.Slide slide in slidesel)
                    {
                        Microsoft.Office.Interop.PowerPoint.Shape newShape = null;

                        if (shapeType == "normalRectangle")
                        {
                            // 矩形边框线
                            var slideWidth = slide.Master.Width;
                            var slideHeight = slide.Master.Height;
                            var minDim1 = Math.Min(slideWidth, slideHeight);
                            var rectSize1 = minDim1 * 0.3;
                            var centerX1 = (slideWidth - rectSize1) / 2;
                            var centerY1 = (slideHeight - rectSize1) / 2;
                            newShape = slide.Shapes.AddShape(
                            Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle,
                            (float)centerX1, (float)centerY1, (float)rectSize1, (float)rectSize1);
                        }
                        else if (shapeType == "fullRectangle")
                        {
                            // 全屏矩形
                            var slideWidth = slide.Master.Width;
                            var slideHeight = slide.Master.Height;
                            newShape = slide.Shapes.AddShape(
                            Microsoft.Office.Core.MsoAutoShapeType.msoShapeRectangle,
                            0, 0, (float)slideWidth, (float)slideHeight);
                        }
                        else if (shapeType == "circle")
                        {
                            // 圆形边框线
                            var slideWidth = slide.Master.Width;
                            var slideHeight = slide.Master.Height;
                            var minDim2 = Math.Min(slideWidth, slideHeight);
                            var circleSize = minDim2 * 0.3;
                            var centerX2 = (slideWidth - circleSize) / 2;
                            var centerY2 = (slideHeight - circleSize) / 2;
                            newShape = slide.Shapes.AddShape(
                            Microsoft.Office.Core.MsoAutoShapeType.msoShapeOval,
                            (float)centerX2, (float)centerY2, (float)circleSize, (float)circleSize);
                        }

                        if (newShape != null)
                        {
                            if (newShape.Line.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                            {
                                newShape.Line.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                            }


                            newShape.Line.Weight = 0f;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The payload is only logged. The reply always has success = true, whether the config was
        /// parsed from settings or replaced by the default; only the message text shows which
        /// happened.
        /// </summary>
        private static async System.Threading.Tasks.Task<JToken> HandleLoadInsertShapeConfig(JToken payload, WebViewUserControl form)
        {
            try
            {
                Miravik.Common.LogHelper.Info("=== LoadConfig 开始处理 ===");
                Miravik.Common.LogHelper.Info($"收到的payload: {payload?.ToString()}");

                // 使用静态的 Settings 变量
                var savedConfig = Miravik.PowerPoint.Properties.Settings.Default.InsertShapeConfig ?? "";

                object config;
                if (!string.IsNullOrEmpty(savedConfig))
                {
                    try
                    {
                        // A stored string that is not valid JSON throws here and is replaced by
                        // the default.
                        config = Newtonsoft.Json.JsonConvert.DeserializeObject(savedConfig);
                        Miravik.Common.LogHelper.Info($"成功加载已保存的配置");
                    }
                    catch (Exception parseEx)
                    {
                        Miravik.Common.LogHelper.Error($"JSON配置解析失败: {parseEx.Message}", parseEx);
                        config = GetDefaultInsertShapeSettings();
                    }
                }
                else
                {
                    Miravik.Common.LogHelper.Info($"没有找到保存的配置，使用默认配置");
                    config = GetDefaultInsertShapeSettings();
                }

                // JToken.FromObject turns the anonymous object into the reply { success, config,
                // message } that goes back to the page.
                return JToken.FromObject(new
                {
                    success = true,
                    config = config,
                    message = "配置加载成功"
                });
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error($"加载配置失败: {ex.Message}", ex);

                // Even an unexpected failure produces a usable reply, so the page still receives a
                // shape type.
                var defaultConfig = GetDefaultInsertShapeSettings();

                return JToken.FromObject(new
                {
                    success = true,
                    config = defaultConfig,
                    message = "配置加载失败，使用默认配置"
                });
            }
        }

        /// <summary>
        /// Persists the last inserted type as {"shapeType": "..."}, and a null type is stored as
        /// normalRectangle. Errors are only logged, so a failed save never changes the success
        /// message shown by ProcessInsertShape.
        /// </summary>
        private static void SaveInsertShapeConfig(string shapeType)
        {
            try
            {
                var shapeSettings = new
                {
                    shapeType = shapeType ?? "normalRectangle"
                };

                var json = Newtonsoft.Json.JsonConvert.SerializeObject(shapeSettings);

                // 使用静态的 Settings 变量
                Miravik.PowerPoint.Properties.Settings.Default.InsertShapeConfig = json;
                // Save writes the setting out so that LoadConfig finds it in later sessions.
                Miravik.PowerPoint.Properties.Settings.Default.Save();

                Miravik.Common.LogHelper.Info($"保存配置成功: {json}");
            }
            catch (Exception ex)
            {
                Miravik.Common.LogHelper.Error($"保存配置失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Has the same JSON shape that SaveInsertShapeConfig writes, so the page reads saved and
        /// default configs the same way.
        /// </summary>
        private static object GetDefaultInsertShapeSettings()
        {
            return new
            {
                shapeType = "normalRectangle"
            };
        }
    }
}
