/*
 * Hosts a WebView sidebar that loads ImageCrop.html and answers named actions sent from the page.
 * The two settings actions read or write one semicolon-separated string in the application
 * settings and reply with a separate message. The other actions are run on the PowerPoint STA
 * thread through PptStaHandler and return a JToken as their reply. Each of those handlers takes
 * the first shape of the active window's selection through TryGetSelectedShape and changes its
 * line, shadow, autoshape type, z-order or size. The scale and restore handlers share state
 * through the "originalWidth" and "originalHeight" tags on the shape: scaling writes them, and
 * restoring applies and then deletes them.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Vbe.Interop;
using Miravik.Common;
using Miravik.Mix;
using System.IO;
using Microsoft.Web.WebView2.WinForms;
using Miravik.Mix.Common;
using Newtonsoft.Json;
using Miravik.Model;
using System.Windows;
using Miravik.Mix.Controls;
using Newtonsoft.Json.Linq;
using Miravik.PowerPoint.Common;

namespace Miravik.PowerPoint.Controls
{
    /// <summary>
    /// Every member is static; ShowImageCrop builds the sidebar and registers the dispatcher, and
    /// the private handlers below do the work for each action.
    /// </summary>
    public class ImageCropSidebar
    {
        /// <summary>
        /// Returns true with the first shape of the selection's shape range. Only
        /// HandleGetSelectedImage checks that the shape is a picture; the other handlers act on
        /// whatever shape comes first.
        /// </summary>
        private static bool TryGetSelectedShape(Microsoft.Office.Interop.PowerPoint.Selection selection, out Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            // The out parameter is assigned before any return, as C# requires, so callers see null
            // on every false result.
            shape = null;

            // When the guard finds no shape range, the method returns false and shape stays null.
            if (!PowerPointSelectionGuard.TryGetShapeRange(selection, out Microsoft.Office.Interop.PowerPoint.ShapeRange shapes))
            {
                return false;
            }

            try
            {
                // PowerPoint collections are 1-based, so index 1 is the first shape of the range.
                shape = shapes[1];
                return shape != null;
            }
            catch
            {
                // An exception from the COM indexer is reported as "no shape" instead of being
                // passed to the caller.
                return false;
            }
        }
        /// <summary>
        /// 显示图片裁剪侧边栏
        /// </summary>
        public static UserControl ShowImageCrop()
        {
            // The page is looked up under the add-in's current path, in the PPTHtml folder.
            string fileName = Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "ImageCrop.html");
            var form = new WebViewUserControl(fileName);

            // 注册消息处理
            form.RegisterHandler(async (action, payload, id) =>
            {
                // Every message carries an action name, a JObject payload and an id, and the id is
                // not used here. The settings actions send their reply as a message and then leave
                // the switch to return null. All other actions return their JToken directly as the
                // reply.
                switch (action)
                {
                    // Unlike the shape actions, the settings actions run on the handler's own
                    // thread and are not passed through PptStaHandler.
                    case "LoadImageCropSettings":
                        LogHelper.Info("图片裁剪 - 加载设置");
                        HandleLoadSettings(form);
                        break;

                    case "SaveImageCropSettings":
                        LogHelper.Info($"图片裁剪 - 保存设置: {payload}");
                        HandleSaveSettings(form, payload);
                        break;

                    case "GetSelectedImage":
                        LogHelper.Info("图片裁剪 - 获取选中的图片");
                        // InvokeOnSTAAsync runs the delegate on the PowerPoint STA thread.
                        // Blocking with GetResult inside the delegate works because the handler
                        // methods contain no await, so they finish synchronously and return a
                        // completed task.
                        return await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                            HandleGetSelectedImage().GetAwaiter().GetResult()
                        );

                    case "ApplyCrop":
                        LogHelper.Info($"图片裁剪 - 应用裁剪: {payload}");
                        return await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                            HandleApplyCrop(payload, form).GetAwaiter().GetResult()
                        );

                    case "ApplyBorder":
                        LogHelper.Info($"图片裁剪 - 应用边框: 宽度={payload["width"]}, 颜色={payload["color"]}");
                        return await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                            HandleApplyBorder(payload).GetAwaiter().GetResult()
                        );

                    case "ApplyShape":
                        LogHelper.Info($"图片裁剪 - 应用形状: {payload["shape"]}");
                        return await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                            HandleApplyShape(payload).GetAwaiter().GetResult()
                        );

                    case "RestoreImage":
                        LogHelper.Info("图片裁剪 - 恢复原图");
                        return await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                            HandleRestoreImage().GetAwaiter().GetResult()
                        );

                    case "BringToFront":
                        LogHelper.Info("图片裁剪 - 置顶");
                        return await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                            HandleBringToFront().GetAwaiter().GetResult()
                        );

                    case "SendToBack":
                        LogHelper.Info("图片裁剪 - 置底");
                        return await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                            HandleSendToBack().GetAwaiter().GetResult()
                        );

                    case "ApplyImageScale":
                        LogHelper.Info($"图片裁剪 - 应用图片缩放: {payload["scale"]}");
                        return await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                            HandleApplyImageScale(payload).GetAwaiter().GetResult()
                        );

                    default:
                        // An unknown action throws instead of returning null, so the failure
                        // reaches whatever invoked the handler.
                        throw new Exception("未知操作: " + action);
                }
                // Only the two settings actions reach this point, and their real reply has already
                // gone out through SendSafeMessage.
                return null;
            });

            // The ready callback does nothing. Settings reach the page only when it sends
            // LoadImageCropSettings.
            form.AddOnReadyActionAsync(async (web) =>
            {
                return;
            });

            // The control is shown before it is returned, so the caller receives a visible
            // sidebar.
            form.Show();
            return form;
        }

        /// <summary>
        /// 处理加载图片裁剪设置
        /// </summary>
        private static void HandleLoadSettings(WebViewUserControl form)
        {
            try
            {
                // 从 Settings.Default.ImageCropSidebar 读取设置
                string settingsValue = Miravik.PowerPoint.Properties.Settings.Default.ImageCropSidebar;
                // The fallback string follows the field order written by HandleApplyCrop:
                // borderWidth;borderColor;scale;layerOrder;shadow;shape. So here it means width 2,
                // black, 1:1, front, no shadow and an empty shape name. The value is sent as one
                // unparsed string.
                if (string.IsNullOrEmpty(settingsValue))
                {
                    // 如果没有设置，使用默认值
                    settingsValue = "2;#000000;1:1;front;false;";
                }

                LogHelper.Info($"读取图片裁剪设置: {settingsValue}");

                // 发送设置值到 JavaScript
                form.SendSafeMessage("LoadImageCropSettingsResponse",
                    new { success = true, value = settingsValue }
                );
            }
            catch (Exception ex)
            {
                LogHelper.Error("加载图片裁剪设置失败: " + ex.Message);
                // On failure the reply keeps the same response name but carries success false and
                // the exception message instead of a value.
                form.SendSafeMessage("LoadImageCropSettingsResponse",
                    new { success = false, message = ex.Message }
                );
            }
        }

        /// <summary>
        /// 处理保存图片裁剪设置
        /// </summary>
        private static void HandleSaveSettings(WebViewUserControl form, JObject payload)
        {
            try
            {
                // 从 payload 中获取设置值
                string settingValue = payload["value"]?.ToString();

                // A missing "value" key and an empty string are both rejected by this throw. The
                // catch turns it into a success-false reply, and nothing is saved.
                if (string.IsNullOrEmpty(settingValue))
                {
                    throw new Exception("参数值不能为空");
                }

                // 保存到 Settings.Default.ImageCropSidebar
                Miravik.PowerPoint.Properties.Settings.Default.ImageCropSidebar = settingValue;
                // Without Save the new value would last only for the current session. The string
                // is stored as given and is not checked against the six-field format.
                Miravik.PowerPoint.Properties.Settings.Default.Save();

                LogHelper.Info($"保存图片裁剪设置: {settingValue}");

                // 发送成功响应
                form.SendSafeMessage("SaveImageCropSettingsResponse",
                    new { success = true, message = "设置已保存" }
                );
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存图片裁剪设置失败: " + ex.Message);
                form.SendSafeMessage("SaveImageCropSettingsResponse",
                    new { success = false, message = ex.Message }
                );
            }
        }

        /// <summary>
        /// 处理获取选中的图片
        /// </summary>
        private static async Task<JToken> HandleGetSelectedImage()
        {
            try
            {
                // Any COM failure from here on, including reading the active window, falls into
                // the catch, which returns an empty image with a message.
                Microsoft.Office.Interop.PowerPoint.Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;

                // When no picture is selected, the reply is an empty image with no message, which
                // sets it apart from the failure reply.
                string imageBase64 = "";

                // Only msoPicture shapes are exported. They are written as PNG to a file in the
                // temp folder whose name contains a new GUID, so separate calls never share a
                // file.
                if (TryGetSelectedShape(sel, out Microsoft.Office.Interop.PowerPoint.Shape shape) &&
                    shape.Type == Microsoft.Office.Core.MsoShapeType.msoPicture)
                {
                    // 创建临时文件
                    string tempFile = Path.Combine(Path.GetTempPath(), $"ppt_img_{Guid.NewGuid()}.png");

                    // 导出图片
                    shape.Export(tempFile,
                        Microsoft.Office.Interop.PowerPoint.PpShapeFormat.ppShapeFormatPNG,
                        0, 0,
                        Microsoft.Office.Interop.PowerPoint.PpExportMode.ppRelativeToSlide);

                    // If the export produced no file, the image stays empty and the reply looks
                    // the same as when nothing is selected.
                    if (File.Exists(tempFile))
                    {
                        // 读取文件并转换为base64
                        byte[] imageBytes = File.ReadAllBytes(tempFile);
                        string base64String = Convert.ToBase64String(imageBytes);
                        // The PNG MIME prefix turns the bytes into a data URL, which can be used
                        // directly as an image source.
                        imageBase64 = "data:image/png;base64," + base64String;

                        // 清理临时文件
                        try { File.Delete(tempFile); } catch { }
                    }
                }

                return JToken.FromObject(new { image = imageBase64 });
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取选中图片失败: " + ex.Message);
                // The exception text goes only to the log, and the page receives a fixed message.
                return JToken.FromObject(new { image = "", message = "获取选中图片失败，请重试" });
            }
        }

        /// <summary>
        /// 处理应用裁剪
        /// </summary>
        private static async Task<JToken> HandleApplyCrop(JObject payload, WebViewUserControl form)
        {
            try
            {
                Microsoft.Office.Interop.PowerPoint.Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;

                // No picture check is made here, so any first selected shape gets the border,
                // shadow, shape type and layer settings.
                if (TryGetSelectedShape(sel, out Microsoft.Office.Interop.PowerPoint.Shape shape))
                {
                    // 从 payload 中获取参数，兼容旧格式
                    int borderWidth = payload["borderWidth"]?.Value<int>() ?? 0;
                    // A missing color falls back to black. An explicit empty string stays empty
                    // and blocks the border branch below.
                    string borderColor = payload["borderColor"]?.ToString() ?? "#000000";
                    // The newer key is read first and the older one only when the newer key is
                    // absent. For example, {"shadow": true} alone resolves to true. Shadow
                    // visibility is always set from the result, so when both keys are absent the
                    // shadow is turned off.
                    bool shadow = payload["shadowEnabled"]?.Value<bool>() ?? payload["shadow"]?.Value<bool>() ?? false;
                    // Shape and scale use the same newer-then-older key fallback and default to an
                    // empty string. In this method scale is only written into the saved settings;
                    // resizing is done by HandleApplyImageScale.
                    string shape_type = payload["selectedShape"]?.ToString() ?? payload["shape"]?.ToString() ?? "";
                    string scale = payload["selectedScale"]?.ToString() ?? payload["scale"]?.ToString() ?? "";
                    // Only "front" and "back" change the z-order; any other value, or an empty
                    // one, leaves the layer order unchanged.
                    string layerOrder = payload["layerOrder"]?.ToString() ?? "";

                    // 应用边框设置
                    if (borderWidth > 0 && !string.IsNullOrEmpty(borderColor))
                    {
                        // The line is shown only when the width is positive and a color is
                        // present. With width 0 the line is hidden. A negative width, or an empty
                        // color with a positive width, leaves the line unchanged.
                        shape.Line.Visible = MsoTriState.msoTrue;
                        shape.Line.Weight = borderWidth;
                        // FromHtml parses the "#RRGGBB" text and ToOle gives Office's BGR integer.
                        // For example, "#FF0000" becomes 255.
                        shape.Line.ForeColor.RGB = System.Drawing.ColorTranslator.ToOle(ColorTranslator.FromHtml(borderColor));
                    }
                    else if (borderWidth == 0)
                    {
                        shape.Line.Visible = MsoTriState.msoFalse;
                    }

                    // 应用阴影设置
                    shape.Shadow.Visible = shadow ? MsoTriState.msoTrue : MsoTriState.msoFalse;

                    // 应用形状设置
                    if (!string.IsNullOrEmpty(shape_type))
                    {
                        // An unknown name returns null and the autoshape type is left unchanged.
                        // Unlike HandleApplyShape, the aspect-ratio lock is not cleared here.
                        MsoAutoShapeType? shapeType = GetShapeTypeFromString(shape_type);
                        if (shapeType.HasValue)
                        {
                            shape.AutoShapeType = shapeType.Value;
                        }
                    }

                    // 应用层级设置
                    if (!string.IsNullOrEmpty(layerOrder))
                    {
                        if (layerOrder == "front")
                        {
                            shape.ZOrder(MsoZOrderCmd.msoBringToFront);
                        }
                        else if (layerOrder == "back")
                        {
                            shape.ZOrder(MsoZOrderCmd.msoSendToBack);
                        }
                    }

                    // 保存参数到设置，格式: borderWidth;borderColor;scale;layerOrder;shadow;shape
                    bool saveResult = true;
                    // saveResult is set to true just above, so this block runs on every path that
                    // gets this far.
                    if (saveResult)
                    {
                        // 生成参数字符串
                        string parametersString = $"{borderWidth};{borderColor};{scale};{layerOrder};{shadow.ToString().ToLower()};{shape_type}";
                        // For example, width 3, "#FF0000", "4:3", "back", shadow true and "Oval"
                        // give "3;#FF0000;4:3;back;true;Oval". ToLower turns the boolean's "True"
                        // into "true", which matches the default string.
                        Miravik.PowerPoint.Properties.Settings.Default.ImageCropSidebar = parametersString;
                        Miravik.PowerPoint.Properties.Settings.Default.Save();
                        LogHelper.Info($"已保存图片裁剪参数到设置: {parametersString}");

                        InfoBox.ShowInfo("图片裁剪已成功应用！");
                    }

                    // This reply reports success after the settings have been saved and the info
                    // box shown.
                    return JToken.FromObject(new
                    {
                        success = saveResult,
                        message = "图片裁剪已应用"
                    });
                }
                else
                {
                    // The user sees the message box, and the code then falls through to the
                    // failure reply below.
                    InfoBox.ShowInfo("请先选中一张图片。");
                }

                return JToken.FromObject(new
                {
                    success = false,
                    message = "请先选中一张图片。"
                });
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用图片裁剪失败: " + ex.Message);
                // The raw exception text is shown to the user and returned to the page, while the
                // other handlers return a fixed message.
                InfoBox.ShowInfo("应用图片裁剪失败: " + ex.Message);
                return JToken.FromObject(new
                {
                    success = false,
                    message = "应用图片裁剪失败: " + ex.Message
                });
            }
        }

        /// <summary>
        /// 处理应用边框
        /// </summary>
        private static async Task<JToken> HandleApplyBorder(JObject payload)
        {
            try
            {
                Microsoft.Office.Interop.PowerPoint.Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;

                if (TryGetSelectedShape(sel, out Microsoft.Office.Interop.PowerPoint.Shape shape))
                {
                    // A missing "width" or "color" key causes a null dereference that the catch
                    // turns into the generic failure reply. Width is read as a float, so
                    // fractional point weights are accepted, unlike the integer width in
                    // HandleApplyCrop.
                    float width = payload["width"].Value<float>();
                    string color = payload["color"].ToString();

                    shape.Line.Visible = MsoTriState.msoTrue;
                    shape.Line.Weight = width;
                    // Visibility and weight are set first. An unparseable color therefore throws
                    // only after those two changes are already on the shape.
                    shape.Line.ForeColor.RGB = System.Drawing.ColorTranslator.ToOle(ColorTranslator.FromHtml(color));

                    return JToken.FromObject(new { success = true, message = "边框已应用" });
                }
                else
                {
                    return JToken.FromObject(new { success = false, message = "请先选中一张图片。" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用边框失败: " + ex.Message);
                return JToken.FromObject(new { success = false, message = "应用边框失败，请重试" });
            }
        }

        /// <summary>
        /// 处理应用形状
        /// </summary>
        private static async Task<JToken> HandleApplyShape(JObject payload)
        {
            try
            {
                Microsoft.Office.Interop.PowerPoint.Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;

                if (TryGetSelectedShape(sel, out Microsoft.Office.Interop.PowerPoint.Shape shape))
                {
                    string shapeType = payload["shape"].ToString();

                    MsoAutoShapeType? autoShapeType = GetShapeTypeFromString(shapeType);
                    if (autoShapeType.HasValue)
                    {
                        // The aspect-ratio lock is cleared before the type change, as the scale
                        // and restore handlers also do before they resize.
                        shape.LockAspectRatio = MsoTriState.msoFalse;
                        shape.AutoShapeType = autoShapeType.Value;
                        return JToken.FromObject(new { success = true, message = "形状已应用" });
                    }
                    else
                    {
                        // An unmapped name leaves the shape untouched and reports failure.
                        return JToken.FromObject(new { success = false, message = "未知形状类型。" });
                    }
                }
                else
                {
                    return JToken.FromObject(new { success = false, message = "请先选中一张图片。" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用形状失败: " + ex.Message);
                return JToken.FromObject(new { success = false, message = "应用形状失败，请重试" });
            }
        }

        /// <summary>
        /// 处理恢复原图
        /// </summary>
        private static async Task<JToken> HandleRestoreImage()
        {
            try
            {
                Microsoft.Office.Interop.PowerPoint.Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;

                if (TryGetSelectedShape(sel, out Microsoft.Office.Interop.PowerPoint.Shape shape))
                {
                    // 获取存储的原始宽高
                    string originalWidth = shape.Tags["originalWidth"];
                    string originalHeight = shape.Tags["originalHeight"];

                    // Size is restored only when both tags are non-empty. If either value fails to
                    // parse, the size is left as it is, but the tags are still deleted. Both
                    // parsing here and the ToString calls that wrote the tags use the current
                    // culture.
                    if (!string.IsNullOrEmpty(originalWidth) && !string.IsNullOrEmpty(originalHeight))
                    {
                        // 恢复原始宽高
                        if (float.TryParse(originalWidth, out float width) && float.TryParse(originalHeight, out float height))
                        {
                            // With the lock cleared, setting Width first does not rescale Height.
                            shape.LockAspectRatio = MsoTriState.msoFalse;
                            shape.Width = width;
                            shape.Height = height;
                        }

                        // 清除存储的参数
                        shape.Tags.Delete("originalWidth");
                        shape.Tags.Delete("originalHeight");
                    }

                    // 清除其他效果
                    shape.Line.Visible = MsoTriState.msoFalse;
                    // The resets below run whether or not size tags existed: the line is hidden,
                    // the shadow is turned off, fill transparency goes to 0 and the shape becomes
                    // a rectangle.
                    shape.Shadow.Visible = MsoTriState.msoFalse;

                    // 重置填充透明度
                    shape.Fill.Transparency = 0.0f;

                    // 恢复形状为矩形（原始形状）
                    shape.AutoShapeType = MsoAutoShapeType.msoShapeRectangle;

                    return JToken.FromObject(new { success = true, message = "已恢复原图" });
                }
                else
                {
                    return JToken.FromObject(new { success = false, message = "请先选中一张图片。" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("恢复图片失败: " + ex.Message);
                return JToken.FromObject(new { success = false, message = "恢复图片失败，请重试" });
            }
        }

        /// <summary>
        /// 处理图片置顶
        /// </summary>
        private static async Task<JToken> HandleBringToFront()
        {
            try
            {
                Microsoft.Office.Interop.PowerPoint.Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;

                if (TryGetSelectedShape(sel, out Microsoft.Office.Interop.PowerPoint.Shape shape))
                {
                    // The shape moves to the top of its slide's z-order; the sidebar settings are
                    // not touched.
                    shape.ZOrder(MsoZOrderCmd.msoBringToFront);
                    return JToken.FromObject(new { success = true, message = "已置顶" });
                }
                else
                {
                    return JToken.FromObject(new { success = false, message = "请先选中一张图片。" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("置顶操作失败: " + ex.Message);
                return JToken.FromObject(new { success = false, message = "置顶操作失败，请重试" });
            }
        }

        /// <summary>
        /// 处理图片置底
        /// </summary>
        private static async Task<JToken> HandleSendToBack()
        {
            try
            {
                Microsoft.Office.Interop.PowerPoint.Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;

                if (TryGetSelectedShape(sel, out Microsoft.Office.Interop.PowerPoint.Shape shape))
                {
                    // The shape moves to the bottom of its slide's z-order, behind every other
                    // shape there.
                    shape.ZOrder(MsoZOrderCmd.msoSendToBack);
                    return JToken.FromObject(new { success = true, message = "已置底" });
                }
                else
                {
                    return JToken.FromObject(new { success = false, message = "请先选中一张图片。" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("置底操作失败: " + ex.Message);
                return JToken.FromObject(new { success = false, message = "置底操作失败，请重试" });
            }
        }

        /// <summary>
        /// 处理应用图片缩放
        /// </summary>
        private static async Task<JToken> HandleApplyImageScale(JObject payload)
        {
            try
            {
                Microsoft.Office.Interop.PowerPoint.Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;

                if (TryGetSelectedShape(sel, out Microsoft.Office.Interop.PowerPoint.Shape shape))
                {
                    // 获取当前尺寸
                    float currentWidth = shape.Width;
                    float currentHeight = shape.Height;

                    // 备份原始尺寸
                    if (string.IsNullOrEmpty(shape.Tags["originalWidth"]) || string.IsNullOrEmpty(shape.Tags["originalHeight"]))
                    {
                        // The tags are written only when one of them is missing, so the size from
                        // before the first scaling is kept. For example, 400x300 scaled to 1:1
                        // becomes 300x300, and a later 16:9 gives 300x168.75, but restore still
                        // returns to 400x300.
                        shape.Tags.Add("originalWidth", currentWidth.ToString());
                        shape.Tags.Add("originalHeight", currentHeight.ToString());
                    }

                    // maxSideLength ends up as the new width and minSideLength as the new height.
                    // Both start at the current size, so an unmatched scale leaves the shape
                    // unchanged.
                    float maxSideLength = currentWidth;
                    float minSideLength = currentHeight;
                    // A missing "scale" key throws here, after the tags may already have been
                    // written above.
                    string scale = payload["scale"].ToString();

                    // 根据比例计算新尺寸：过宽时按高度计算宽度，否则按宽度计算高度
                    switch (scale)
                    {
                        case "1:1":
                            // 1:1 uses the shorter side for both sides. For example, 400x300
                            // becomes 300x300.
                            if (currentWidth > currentHeight)
                            {
                                maxSideLength = minSideLength = currentHeight;
                            }
                            else
                            {
                                maxSideLength = minSideLength = currentWidth;
                            }
                            break;
                        case "4:3":
                            // If the shape is wider than the target ratio, the height is kept and
                            // the width is reduced; otherwise the width is kept and the height is
                            // reduced. The result always fits inside the current box. For example,
                            // 800x450 becomes 600x450, and 400x400 becomes 400x300.
                            if (currentWidth / currentHeight > 4f / 3f)
                            {
                                maxSideLength = currentHeight * 4f / 3f;
                                minSideLength = currentHeight;
                            }
                            else
                            {
                                maxSideLength = currentWidth;
                                minSideLength = currentWidth * 3f / 4f;
                            }
                            break;
                        case "16:9":
                            // For example, 1000x500 (ratio 2) keeps the height and becomes about
                            // 888.9x500, and 300x300 becomes 300x168.75.
                            if (currentWidth / currentHeight > 16f / 9f)
                            {
                                maxSideLength = currentHeight * 16f / 9f;
                                minSideLength = currentHeight;
                            }
                            else
                            {
                                maxSideLength = currentWidth;
                                minSideLength = currentWidth * 9f / 16f;
                            }
                            break;
                        case "3:2":
                            // For example, 600x600 keeps the width and becomes 600x400, and
                            // 900x300 becomes 450x300.
                            if (currentWidth / currentHeight > 3f / 2f)
                            {
                                maxSideLength = currentHeight * 3f / 2f;
                                minSideLength = currentHeight;
                            }
                            else
                            {
                                maxSideLength = currentWidth;
                                minSideLength = currentWidth * 2f / 3f;
                            }
                            break;
                        case "2:1":
                            // For example, 300x100 (ratio 3) becomes 200x100, and 200x200 becomes
                            // 200x100.
                            if (currentWidth / currentHeight > 2f / 1f)
                            {
                                maxSideLength = currentHeight * 2f / 1f;
                                minSideLength = currentHeight;
                            }
                            else
                            {
                                maxSideLength = currentWidth;
                                minSideLength = currentWidth * 1f / 2f;
                            }
                            break;
                        // An unmatched scale still writes the size tags and returns a success
                        // message that names the given scale.
                        default:
                            // 默认保持当前宽度和高度
                            break;
                    }
                    // 统一先设置宽，再设置高
                    shape.LockAspectRatio = MsoTriState.msoFalse;
                    // Clearing the lock first lets the height be set on its own after the width.
                    shape.Width = maxSideLength;
                    shape.Height = minSideLength;

                    return JToken.FromObject(new { success = true, message = $"已按比例 {scale} 缩放图片！" });
                }
                else
                {
                    return JToken.FromObject(new { success = false, message = "请先选中一张图片。" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("应用图片缩放失败: " + ex.Message);
                return JToken.FromObject(new { success = false, message = "应用图片缩放失败，请重试" });
            }
        }

        /// <summary>
        /// 根据前端枚举名称返回对应的 MsoAutoShapeType
        /// </summary>
        private static MsoAutoShapeType? GetShapeTypeFromString(string shape)
        {
            // Names are matched exactly and are case-sensitive. Null or any unlisted name falls to
            // default and returns null, and every caller treats that as "leave the shape type
            // unchanged".
            switch (shape)
            {
                // 基础形状
                case "Rectangle": return MsoAutoShapeType.msoShapeRectangle;
                case "RoundedRectangle": return MsoAutoShapeType.msoShapeRoundedRectangle;
                // ——— 圆形与三角形 ———
                case "Oval": return MsoAutoShapeType.msoShapeOval;
                case "IsoscelesTriangle": return MsoAutoShapeType.msoShapeIsoscelesTriangle;
                case "RightTriangle": return MsoAutoShapeType.msoShapeRightTriangle;

                // ——— 六边形、平行四边形、菱形、五边形、八边形 ———
                case "Hexagon": return MsoAutoShapeType.msoShapeHexagon;
                case "Parallelogram": return MsoAutoShapeType.msoShapeParallelogram;
                case "Diamond": return MsoAutoShapeType.msoShapeDiamond;
                case "Pentagon": return MsoAutoShapeType.msoShapePentagon;
                case "Octagon": return MsoAutoShapeType.msoShapeOctagon;

                case "Cloud": return MsoAutoShapeType.msoShapeCloud;
                case "Heart": return MsoAutoShapeType.msoShapeHeart;
                case "Plaque": return MsoAutoShapeType.msoShapePlaque;
                case "Can": return MsoAutoShapeType.msoShapeCan;
                case "Cube": return MsoAutoShapeType.msoShapeCube;
                default: return null;
            }
        }
    }
}
