/*
 * Adds a picture-effects panel to the PowerPoint add-in. A web-view control sends messages, and
 * each effect request runs on an STA thread. The request is dispatched first by category and then
 * by effect name to a routine that edits the shapes selected on the current slide. Some routines
 * only change Office picture effects, shadows, 3-D settings or fills. Others export a shape to PNG
 * next to the presentation, rework the pixels with System.Drawing, insert the result as a new
 * picture and delete the temporary images. After a run that reports success, the request's options
 * are saved to user settings, and the panel reads them back when it sends LoadConfig.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IOPath = System.IO.Path;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.PowerPoint.Common;
using ImageHelper = Miravik.Common.ImageHelper;

namespace Miravik.PowerPoint.Component
{
    using PowerPoint = Microsoft.Office.Interop.PowerPoint;

    /// <summary>
    /// Static only and holds no fields, so every call reads the PowerPoint application, active
    /// window, selection and slide afresh through PptHandler.Instance.
    /// </summary>
    public class PicturesSFX
    {
        #region 主窗体方法
        /// <summary>
        /// Builds the panel from PPTHtml/PicturesSFX.html under MiravikInfo.CurrentPath and
        /// registers one handler for every message from the page. LoadConfig is answered with the
        /// saved settings. ExecutePicturesSFX is queued and answered with null at once, so the page
        /// gets no effect result through this reply. Any other action gets a success=false object.
        /// </summary>
        public static UserControl ShowPicturesSFX()
        {
            // 显示窗体
            string htmlPath = IOPath.Combine(MiravikInfo.CurrentPath, "PPTHtml", "PicturesSFX.html");
            var form = new WebViewUserControl(htmlPath);

            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    LogHelper.Info($"收到图片特效消息: action={action}, payload={payload}");
                    switch (action)
                    {
                        case "LoadConfig":
                            return HandleLoadPicturesSFXConfig(payload, form);
                        // The payload is passed on as received, and this branch returns as soon as
                        // the work has been handed to the STA helper.
                        case "ExecutePicturesSFX":
                            // 不await，不阻塞消息回路
                            HandleExecutePicturesSFXAsync(payload);
                            return null;
                        default:
                            return JToken.FromObject(new { success = false, message = "未知的操作类型" });
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the branches above are logged and turned into a failure
                    // reply, so they are not thrown back into the web view.
                    LogHelper.Error($"图片特效消息处理异常: {ex.Message}", ex);
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });
            return form;
        }

        #region 特效应用主方法
        /// <summary>
        /// Reads alignmentType (the category) and selectedEffect from the payload and hands the
        /// live selection to one of four category dispatchers: basic, progressive, enhanced or
        /// other. A missing key reads as null. A null category falls to the default branch here,
        /// and a null effect falls to the dispatcher's own default. Only ppSelectionNone is
        /// rejected at this level; narrower selection checks happen further down.
        /// </summary>
        private static async Task<JToken> ExecutePicturesSFX(JToken payload)
        {
            try
            {
                PowerPoint.Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;

                // 检查是否有选中的图片
                if (sel.Type == PowerPoint.PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowWarning("请先选中一张图片");
                    return JToken.FromObject(new { success = false, message = "请先选中一张图片" });
                }

                string alignmentType = payload["alignmentType"]?.ToString();
                string selectedEffect = payload["selectedEffect"]?.ToString();

                LogHelper.Info($"执行图片特效: 类型={alignmentType}, 特效={selectedEffect}");

                object result = null;

                // 根据分类和具体特效调用相应的处理逻辑
                switch (alignmentType)
                {
                    case "basic": // 图片变形
                        result = await ExecuteBasicEffects(sel, selectedEffect, payload);
                        break;
                    case "progressive": // 样式填充
                        result = await ExecuteProgressiveEffects(sel, selectedEffect, payload);
                        break;
                    case "enhanced": // 位置调整
                        result = await ExecuteEnhancedEffects(sel, selectedEffect, payload);
                        break;
                    case "other": // 其他特效
                        result = await ExecuteOtherEffects(sel, selectedEffect, payload);
                        break;
                    default:
                        InfoBox.ShowError("无效的特效类型");
                        return JToken.FromObject(new { success = false, message = "无效的特效类型" });
                }

                // The dispatchers return anonymous objects such as { success, message }, so
                // FromObject yields a JObject whose success flag the STA wrapper can test before
                // saving settings.
                return JToken.FromObject(result);
            }
            catch (Exception ex)
            {
                // Anything escaping a dispatcher is logged, shown in an error box and returned as
                // a failure object that carries the exception message.
                LogHelper.Error($"执行图片特效失败: {ex.Message}", ex);
                InfoBox.ShowError($"执行图片特效失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = $"执行图片特效失败: {ex.Message}" });
            }
        }

        /// <summary>
        /// 在STA线程上执行 ExecutePicturesSFX 并保存配置
        /// </summary>
        private static void HandleExecutePicturesSFXAsync(JObject data)
        {
            // Runs the whole effect inside PptStaHandler's STA invocation, so every COM call on
            // PowerPoint objects is made from that thread. The effect's task is waited on
            // synchronously with GetAwaiter().GetResult(). The leaf effect methods contain no
            // await, so their work is finished by the time that call returns.
            PptStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    // 执行图片特效
                    var rs = ExecutePicturesSFX(data).GetAwaiter().GetResult();

                    // 只在成功时保存配置
                    try
                    {
                        // Settings are saved only when the result is a JObject whose success is
                        // true, so a rejected or failed run leaves the previously saved options in
                        // place. A failure during this check is only logged as a warning, and rs
                        // is still returned.
                        if (rs != null && rs is JObject obj && obj["success"]?.Value<bool>() == true)
                            SavePicturesSFXConfig(data);
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warning($"检查操作结果失败: {ex.Message}");
                    }

                    return rs;
                }
                catch (Exception ex)
                {
                    // Any exception that escapes the steps above is logged and shown in an info
                    // box, and null is returned to the STA invoker instead.
                    LogHelper.Error($"处理图片特效失败: {ex.Message}", ex);
                    InfoBox.ShowInfo($"处理失败: {ex.Message}");
                }

                return null;
            });
        }
        #endregion
        #endregion

        #region 特效实现方法

        #region 基本特效
        /// <summary>
        /// Dispatcher for the picture-transform category. It reduces the selection to a ShapeRange
        /// through PowerPointSelectionGuard.TryGetShapeRange. When that fails it returns a failure
        /// object without showing a message box. The names illusion, 3d and polar select blur,
        /// three-panel fold and polar warp. Any other name is reported as invalid, both in an error
        /// box and in the result.
        /// </summary>
        private static async Task<object> ExecuteBasicEffects(PowerPoint.Selection sel, string selectedEffect, JToken payload)
        {
            try
            {
                PowerPoint.Slide cslide = (PowerPoint.Slide)PptHandler.Instance.pptApp.ActiveWindow.View.Slide;

                // 使用 PowerPointSelectionGuard 安全地获取选区
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var range))
                {
                    return new { success = false, message = "请先选中有效的形状对象" };
                }
                switch (selectedEffect)
                {
                    case "illusion": // 图片虚化
                        return await ExecuteBlurEffect(range);
                    case "3d": // 三维折图
                        return await Execute3DFoldEffect(range);
                    case "polar": // 极坐标化
                        return await ExecutePolarEffect(range);
                    default:
                        InfoBox.ShowError("无效的图片变形特效");
                        return new { success = false, message = "无效的图片变形特效" };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行图片变形特效失败: {ex.Message}", ex);
                InfoBox.ShowError($"执行图片变形特效失败: {ex.Message}");
                return new { success = false, message = $"执行图片变形特效失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// 图片虚化特效
        /// </summary>
        private static async Task<object> ExecuteBlurEffect(PowerPoint.ShapeRange range)
        {
            // Sets a blur of 10 on every picture in the range; shapes of any other type are left
            // alone and not counted. An existing blur entry is updated in place, so repeating the
            // effect does not stack a second blur. Otherwise a new blur is inserted at position 0
            // of the fill's effect list. For example, a selection of two pictures and one text box
            // reports 2 in the message.
            try
            {
                PowerPoint.Application app = PptHandler.Instance.pptApp;
                int shapelen = range.Count;
                int processedCount = 0;

                // 遍历所有选中图片
                for (int i = 1; i <= shapelen; i++)
                {
                    if (range[i].Type == MsoShapeType.msoPicture)
                    {
                        // 检查是否已有类型为msoEffectBlur的效果,如果有则修改，没有则添加
                        if (range[i].Fill.PictureEffects.Count != 0)
                        {
                            // Becomes true once any existing blur entry is found. If several blur
                            // entries exist, all of them are set to 10.
                            bool count = false;
                            for (int j = 1; j <= range[i].Fill.PictureEffects.Count; j++)
                            {
                                if (range[i].Fill.PictureEffects[j].Type == MsoPictureEffectType.msoEffectBlur)
                                {
                                    range[i].Fill.PictureEffects[j].EffectParameters[1].Value = 10f;
                                    count = true;
                                }
                            }
                            if (count == false)
                            {
                                PictureEffect rect = range[i].Fill.PictureEffects.Insert(MsoPictureEffectType.msoEffectBlur, 0);
                                rect.EffectParameters[1].Value = 10f;
                            }
                        }
                        else
                        {
                            PictureEffect rect = range[i].Fill.PictureEffects.Insert(MsoPictureEffectType.msoEffectBlur, 0);
                            rect.EffectParameters[1].Value = 10f;
                        }
                        processedCount++;
                    }
                }

                InfoBox.ShowInfo($"图片虚化特效应用完成，处理了 {processedCount} 张图片");
                return new { success = true, message = $"图片虚化特效应用完成，处理了 {processedCount} 张图片" };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行图片虚化特效失败: {ex.Message}", ex);
                InfoBox.ShowError($"执行图片虚化特效失败: {ex.Message}");
                return new { success = false, message = $"执行图片虚化特效失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// 图片三维折图特效
        /// </summary>
        private static async Task<object> Execute3DFoldEffect(PowerPoint.ShapeRange range)
        {
            // Builds a three-panel folded view of each selected shape next to it. Each shape is
            // first renamed with an _index suffix so the loop can find it by a distinct name in
            // cslide.Shapes, and the original names are written back at the end. A PNG copy of the
            // shape is cut into left, middle and right thirds. Each third is grouped with an
            // invisible rectangle. The groups get perspective 3-D with RotationX of 30, 330 and 30
            // and opposite depths for the two outer panels. The originals themselves are not
            // changed.
            try
            {
                PowerPoint.Slide cslide = (PowerPoint.Slide)PptHandler.Instance.pptApp.ActiveWindow.View.Slide;
                int shapelen = range.Count;
                List<string> rangeName = new List<string>();
                List<string> rangeName3 = new List<string>();
                for (int i = 1; i <= range.Count; i++)
                {
                    rangeName.Add(range[i].Name);
                    range[i].Name = range[i].Name + "_" + i;
                    rangeName3.Add(range[i].Name);
                }
                for (int i = 1; i <= shapelen; i++)
                {

                    // The shape is found by its suffixed name and then copied and pasted back as a
                    // PNG picture. Whatever the source's type, the copy can then be cropped
                    // through PictureFormat.
                    PowerPoint.Shape shape1 = cslide.Shapes[rangeName3[i - 1]];
                    shape1.Copy();
                    PowerPoint.Shape shape2 = cslide.Shapes.PasteSpecial(PowerPoint.PpPasteDataType.ppPastePNG, MsoTriState.msoFalse, "", 0, "", MsoTriState.msoFalse)[1];
                    PowerPoint.Shape shape3 = shape2.Duplicate()[1];
                    PowerPoint.Shape shape4 = shape2.Duplicate()[1];
                    PowerPoint.Shape shape5 = shape2.Duplicate()[1];

                    // Crops are measured in points of the pasted copy. For a copy 300 wide: shape3
                    // drops 200 on the right and keeps the left 100; shape4 drops 100 from each
                    // side and keeps the middle 100; shape5 drops 200 on the left and keeps the
                    // right 100.
                    shape3.PictureFormat.CropRight = shape2.Width * 2 / 3;

                    shape4.PictureFormat.CropLeft = shape2.Width / 3;
                    shape4.PictureFormat.CropRight = shape2.Width / 3;

                    shape5.PictureFormat.CropLeft = shape2.Width * 2 / 3;

                    // Each rectangle is five sixths of the copy's full width (250 for a 300-wide
                    // copy) and as tall as its slice. The rectangles are hidden below and only
                    // serve as wider bounds for the groups the slices are placed in.
                    PowerPoint.Shape shapea = cslide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 0, 0, shape2.Width * 5 / 6, shape3.Height);
                    PowerPoint.Shape shapeb = cslide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 0, 0, shape2.Width * 5 / 6, shape4.Height);
                    PowerPoint.Shape shapec = cslide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 0, 0, shape2.Width * 5 / 6, shape5.Height);

                    // The _1, _2 and _3 suffixes give each slice its own name, so the Shapes.Range
                    // lookups by name below pick exactly these slices.
                    shape3.Name = shape3.Name + "_1";
                    shape4.Name = shape4.Name + "_2";
                    shape5.Name = shape5.Name + "_3";

                    // The left slice is aligned to its rectangle's left edge, the middle slice is
                    // centred and the right slice goes to the right edge. Each pair is also
                    // centred vertically. Align with msoFalse aligns the two shapes to each other,
                    // not to the slide, and the pair is then grouped.
                    var arr1 = new string[] { shape3.Name, shapea.Name };
                    shape3.ZOrder(MsoZOrderCmd.msoBringToFront);
                    shapea.Fill.Visible = MsoTriState.msoFalse;
                    shapea.Line.Visible = MsoTriState.msoFalse;
                    cslide.Shapes.Range(arr1).Align(MsoAlignCmd.msoAlignLefts, MsoTriState.msoFalse);
                    cslide.Shapes.Range(arr1).Align(MsoAlignCmd.msoAlignMiddles, MsoTriState.msoFalse);
                    PowerPoint.Shape shapee = cslide.Shapes.Range(arr1).Group();

                    var arr2 = new string[] { shape4.Name, shapeb.Name };
                    shape4.ZOrder(MsoZOrderCmd.msoBringToFront);
                    shapeb.Fill.Visible = MsoTriState.msoFalse;
                    shapeb.Line.Visible = MsoTriState.msoFalse;
                    cslide.Shapes.Range(arr2).Align(MsoAlignCmd.msoAlignCenters, MsoTriState.msoFalse);
                    cslide.Shapes.Range(arr2).Align(MsoAlignCmd.msoAlignMiddles, MsoTriState.msoFalse);
                    PowerPoint.Shape shapef = cslide.Shapes.Range(arr2).Group();

                    var arr3 = new string[] { shape5.Name, shapec.Name };
                    shape5.ZOrder(MsoZOrderCmd.msoBringToFront);
                    shapec.Fill.Visible = MsoTriState.msoFalse;
                    shapec.Line.Visible = MsoTriState.msoFalse;
                    cslide.Shapes.Range(arr3).Align(MsoAlignCmd.msoAlignRights, MsoTriState.msoFalse);
                    cslide.Shapes.Range(arr3).Align(MsoAlignCmd.msoAlignMiddles, MsoTriState.msoFalse);
                    PowerPoint.Shape shapeh = cslide.Shapes.Range(arr3).Group();



                    shapee.ThreeD.Visible = MsoTriState.msoTrue;
                    shapee.ThreeD.SetPresetCamera(MsoPresetCamera.msoCameraPerspectiveFront);
                    shapee.ThreeD.RotationX = 30;
                    shapee.ThreeD.RotationY = 0;
                    shapee.ThreeD.RotationZ = 0;
                    shapee.ThreeD.FieldOfView = 45;
                    // The depth is half the slice width times √3/2. For a 100-wide slice this
                    // gives about −43.3 for the left group, 0 for the middle group and +43.3 for
                    // the right group.
                    shapee.ThreeD.Z = (float)(-shape3.Width / 2f * Math.Sqrt(3) / 2);

                    shapef.ThreeD.Visible = MsoTriState.msoTrue;
                    shapef.ThreeD.SetPresetCamera(MsoPresetCamera.msoCameraPerspectiveFront);
                    shapef.ThreeD.RotationX = 330;
                    shapef.ThreeD.RotationY = 0;
                    shapef.ThreeD.RotationZ = 0;
                    shapef.ThreeD.FieldOfView = 45;
                    shapef.ThreeD.Z = 0;

                    shapeh.ThreeD.Visible = MsoTriState.msoTrue;
                    shapeh.ThreeD.SetPresetCamera(MsoPresetCamera.msoCameraPerspectiveFront);
                    shapeh.ThreeD.RotationX = 30;
                    shapeh.ThreeD.RotationY = 0;
                    shapeh.ThreeD.RotationZ = 0;
                    shapeh.ThreeD.FieldOfView = 45;
                    shapeh.ThreeD.Z = +(float)(shape5.Width / 2f * Math.Sqrt(3) / 2);
                    // The copy is moved so its left edge is half its own width right of the
                    // original's centre, and it is centred vertically on the original. For an
                    // original at Left 100 and width 300 and a copy 300 wide, the copy's Left is
                    // 100 + 150 + 150 = 400, just right of the original. The three groups take
                    // that top-left position, and the copy is then deleted.
                    shape2.Left = shape1.Left + shape1.Width / 2f + shape2.Width / 2f;
                    shape2.Top = shape1.Top + shape1.Height / 2f - shape2.Height / 2f;
                    shapee.Left = shape2.Left;
                    shapee.Top = shape2.Top;
                    shapef.Left = shape2.Left;
                    shapef.Top = shape2.Top;
                    shapeh.Left = shape2.Left;
                    shapeh.Top = shape2.Top;
                    shape2.Delete();

                }
                // Names are restored by position in the two lists, so rangeName[i] goes back to
                // the shape that received rangeName3[i].
                for (int i = 0; i < rangeName.Count(); i++)
                {
                    cslide.Shapes[rangeName3[i]].Name = rangeName[i];
                }
                InfoBox.ShowInfo($"三维折图特效应用完成，处理了 {shapelen} 张图片");
                return new { success = true, message = $"三维折图特效应用完成，处理了 {shapelen} 张图片" };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行三维折图特效失败: {ex.Message}", ex);
                InfoBox.ShowError($"执行三维折图特效失败: {ex.Message}");
                return new { success = false, message = $"执行三维折图特效失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// 图片极坐标化特效
        /// </summary>
        private static async Task<object> ExecutePolarEffect(PowerPoint.ShapeRange range)
        {
            // Warps each selected shape into a disc. Each column of the exported image becomes an
            // angle, starting straight up and sweeping a full turn counter-clockwise. Each row
            // becomes a distance from the centre, so the top row lands at the centre and the
            // bottom row on the rim. Only shapes whose PNG copy is at least as wide as it is tall
            // are processed. Narrower ones get a warning, and their pasted copy is removed without
            // stopping the loop. Each processed original is replaced by the new picture.
            try
            {
                PowerPoint.Application app = PptHandler.Instance.pptApp;
                PowerPoint.Slide cslide = (PowerPoint.Slide)app.ActiveWindow.View.Slide;
                int shapelen = range.Count;
                int processedCount = 0;

                string path = ((Presentation)app.ActivePresentation).Path;
                for (int i = 1; i <= shapelen; i++)
                {
                    PowerPoint.Shape rangec = range[i];
                    rangec.Copy();
                    PowerPoint.Shape shape1 = cslide.Shapes.PasteSpecial(PowerPoint.PpPasteDataType.ppPastePNG, MsoTriState.msoFalse, "", 0, "", MsoTriState.msoFalse)[1];
                    if (shape1.Width >= shape1.Height)
                    {
                        // The export and the result image are named by appending xshape.png and
                        // xshape2.png to the presentation's Path. Both are deleted once the result
                        // has been inserted.
                        rangec.Export(path + "xshape.png", PowerPoint.PpShapeFormat.ppShapeFormatPNG);

                        Bitmap tem = new Bitmap(path + "xshape.png");
                        Graphics grap = Graphics.FromImage(tem);
                        grap.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        grap.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        grap.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        grap.DrawImage(tem, 0, 0);
                        grap.Dispose();
                        // The names are swapped on purpose: ysize is the image width, which is the
                        // angle axis, and xsize is its height, which is the radius axis.
                        int ysize = tem.Width;
                        int xsize = tem.Height;

                        // The output is a square twice the source height, so the largest radius
                        // (height − 1) still fits. With a height of 100 the bitmap is 200×200 and
                        // its centre is (99.5, 99.5). Radius 99 then reaches x = 198.5, which
                        // truncates to 198, and its +1 neighbour 199 is still inside.
                        Bitmap output = new Bitmap(xsize * 2, xsize * 2);
                        double w = (output.Width - 1d) / 2d; double h = (output.Height - 1d) / 2d;
                        //画图
                        double pi1 = Math.PI / 180;
                        for (int j = 0; j < ysize; j++)
                        {
                            for (int l = 0; l < xsize; l++)
                            {
                                Color col = tem.GetPixel(j, l);
                                // Column j maps to 90° + j/width·360°, so j = 0 points straight
                                // up. The y offset is subtracted because bitmap rows grow
                                // downward, which makes the angle turn counter-clockwise on screen
                                // as j grows. Row l is used directly as the distance from the
                                // centre.
                                double pi2 = (90 + (double)j / (double)ysize * 360.0f) * pi1;
                                double ix = 0;
                                double jx = 0;
                                double i2 = l * Math.Cos(pi2);
                                double j2 = l * Math.Sin(pi2);
                                ix = w + i2;
                                jx = h - j2;
                                int ixs = (int)(ix);
                                int jxs = (int)(jx);
                                // Besides the truncated position, the colour is also written one
                                // pixel to the right and/or one pixel down whenever the exact
                                // coordinate has a fraction. This narrows the gaps that rounding
                                // leaves at larger radii.
                                if (ixs < ix)
                                {
                                    ixs = ixs + 1;
                                    output.SetPixel(ixs, jxs, col);
                                }
                                if (jxs < jx)
                                {
                                    jxs = jxs + 1;
                                    output.SetPixel(ixs, jxs, col);
                                }
                                output.SetPixel((int)(ix), (int)(jx), col);
                            }
                        }
                        //缺失补点
                        int wid = (output.Width + 1) / 2 - 1;
                        int r = (output.Height) * (output.Height) / 4;
                        for (int k = 0; k < wid; k++)
                        {
                            for (int j = 0; j < wid; j++)
                            {
                                if (k * k + j * j <= r)
                                {
                                    int wii = (int)w - k;
                                    int hii = (int)h - j;
                                    if (output.GetPixel(wii, hii).A == 0)
                                    {
                                        Color col1 = output.GetPixel(wii + 1, hii - 1);
                                        Color col2 = output.GetPixel(wii - 1, hii + 1);
                                        Color col = Pcut(col1, col2);
                                        output.SetPixel(wii, hii, col);
                                    }
                                }
                            }
                        }


                        output.Save(path + "xshape2.png");
                        output.Dispose();
                        // The result is inserted as a square whose side is the pasted copy's
                        // height. It is placed at the original's Left and centred vertically on
                        // it. The copy, the bitmaps, both images and the original are then
                        // removed. Select with msoTrue replaces the selection, so after several
                        // shapes only the last result stays selected.
                        PowerPoint.Shape shape = cslide.Shapes.AddPicture(path + "xshape2.png",
                            MsoTriState.msoFalse, MsoTriState.msoTrue, rangec.Left, rangec.Top + rangec.Height / 2f - shape1.Height / 2f, shape1.Height, shape1.Height);
                        shape1.Delete();
                        tem.Dispose();
                        File.Delete(path + "xshape.png");
                        File.Delete(path + "xshape2.png");

                        rangec.Delete();
                        shape.Select(MsoTriState.msoTrue);
                        processedCount++;
                    }
                    else
                    {
                        shape1.Delete();
                        InfoBox.ShowWarning("仅支持宽度大于高度的图片,可将图片旋转90°后再来尝试");
                    }
                }

                InfoBox.ShowInfo($"极坐标化特效应用完成，处理了 {processedCount} 张图片");
                return new { success = true, message = $"极坐标化特效应用完成，处理了 {processedCount} 张图片" };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行极坐标化特效失败: {ex.Message}", ex);
                InfoBox.ShowError($"执行极坐标化特效失败: {ex.Message}");
                return new { success = false, message = $"执行极坐标化特效失败: {ex.Message}" };
            }
        }
        /// <summary>
        /// Averages two colours channel by channel, alpha included, and integer division truncates
        /// each result. Opaque pure red and opaque pure blue give alpha 255, red 127, green 0 and
        /// blue 127.
        /// </summary>
        private static Color Pcut(Color color2, Color color3)
        {
            int avgR = (color2.R + color3.R) / 2;
            int avgG = (color2.G + color3.G) / 2;
            int avgB = (color2.B + color3.B) / 2;
            return Color.FromArgb((color2.A + color3.A) / 2, avgR, avgG, avgB);
        }

        #endregion
        #region 样式填充
        /// <summary>
        /// Dispatcher for the style-fill category. It uses the same selection guard as the other
        /// dispatchers and maps mosaic, shape and silhouette to pixelation, picture fill of shapes
        /// and the grayscale silhouette settings. Any other name is reported as invalid.
        /// </summary>
        private static async Task<object> ExecuteProgressiveEffects(PowerPoint.Selection sel, string selectedEffect, JToken payload)
        {
            try
            {
                PowerPoint.Slide cslide = (PowerPoint.Slide)PptHandler.Instance.pptApp.ActiveWindow.View.Slide;

                // 使用 PowerPointSelectionGuard 安全地获取选区
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var range))
                {
                    return new { success = false, message = "请先选中有效的形状对象" };
                }

                switch (selectedEffect)
                {
                    case "mosaic": // 图片马赛克
                        return await ExecuteMosaicEffect(range);
                    case "shape": // 图片填充形状
                        return await ExecuteShapeCropEffect(range);
                    case "silhouette": // 图片剪影辅助
                        return await ExecuteSilhouetteEffect(range);
                    default:
                        InfoBox.ShowError("无效的样式填充特效");
                        return new { success = false, message = "无效的样式填充特效" };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行样式填充特效失败: {ex.Message}", ex);
                InfoBox.ShowError($"执行样式填充特效失败: {ex.Message}");
                return new { success = false, message = $"执行样式填充特效失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// 图片马赛克特效
        /// </summary>
        private static async Task<object> ExecuteMosaicEffect(PowerPoint.ShapeRange range)
        {
            // Pixelates each selected shape in 10×10 blocks and replaces it with the result. Each
            // shape is pasted as a PNG copy and the copy is exported to an image named after the
            // current tick count in the presentation folder. That image is resized to the copy's
            // width and height in whole pixels, and every block takes the colour of its top-left
            // pixel. A failure on one shape is logged and the loop moves on. The method reports
            // failure only when no shape succeeded.
            try
            {
                PowerPoint.Application app = PptHandler.Instance.pptApp;
                PowerPoint.Slide cslide = (PowerPoint.Slide)app.ActiveWindow.View.Slide;
                string pp = ((Presentation)app.ActivePresentation).Path;
                int shapelen = range.Count;
                int processedCount = 0;

                for (int i = 1; i <= shapelen; i++)
                {
                    PowerPoint.Shape range0 = range[i];
                    string tempPicPath = null;
                    string tempPicPath2 = null;
                    Bitmap tem = null;
                    PowerPoint.Shape position = null;

                    try
                    {
                        // 生成唯一的临时文件路径
                        string timestamp = DateTime.Now.Ticks.ToString();
                        tempPicPath = IOPath.Combine(pp, $"xshape_{timestamp}.png");
                        tempPicPath2 = IOPath.Combine(pp, $"xshape2_{timestamp}.png");

                        range0.Copy();
                        // The pasted copy provides both the exported pixels and the target size
                        // for the resize below. The original keeps its own geometry for placing
                        // the result.
                        position = cslide.Shapes.PasteSpecial(PowerPoint.PpPasteDataType.ppPastePNG, MsoTriState.msoFalse, "", 0, "", MsoTriState.msoFalse)[1];
                        position.Export(tempPicPath, PowerPoint.PpShapeFormat.ppShapeFormatPNG);

                        // 处理图片
                        using (Bitmap img1 = tem = new Bitmap(tempPicPath))
                        {
                            Bitmap img1n = ImageHelper.ResizeImage(tem, (int)position.Width, (int)position.Height);

                            // Only whole blocks are filled. For a 205×98 image there are 20×9
                            // blocks, so columns 200–204 and rows 90–97 keep their original
                            // pixels.
                            for (int x = 0; x < img1n.Width / 10; x++)
                            {
                                for (int y = 0; y < img1n.Height / 10; y++)
                                {
                                    Color tem2 = img1n.GetPixel(x * 10, y * 10);
                                    for (int i2 = 0; i2 < 10; i2++)
                                    {
                                        for (int j = 0; j < 10; j++)
                                        {
                                            if (x * 10 + i2 < img1n.Width && y * 10 + j < img1n.Height)
                                            {
                                                img1n.SetPixel(x * 10 + i2, y * 10 + j, tem2);
                                            }
                                        }
                                    }
                                }
                            }
                            img1n.Save(tempPicPath2);
                            img1n.Dispose();
                        }

                        // 添加处理后的图片，保持原始位置和大小
                        PowerPoint.Shape shape = cslide.Shapes.AddPicture(tempPicPath2,
                            MsoTriState.msoFalse, MsoTriState.msoTrue, range0.Left, range0.Top, range0.Width, range0.Height);

                        // 删除原始图片和临时形状
                        position.Delete();
                        range0.Delete();
                        processedCount++;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"处理第 {i} 张图片时出错: {ex.Message}", ex);
                        // 继续处理下一张图片，而不是完全失败
                    }
                    finally
                    {
                        // 释放图片资源
                        try
                        {
                            tem?.Dispose();
                        }
                        catch { }

                        // 清理临时文件
                        try
                        {
                            if (!string.IsNullOrEmpty(tempPicPath) && File.Exists(tempPicPath))
                            {
                                File.Delete(tempPicPath);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warning($"删除临时文件 {tempPicPath} 失败: {ex.Message}");
                        }

                        try
                        {
                            if (!string.IsNullOrEmpty(tempPicPath2) && File.Exists(tempPicPath2))
                            {
                                File.Delete(tempPicPath2);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warning($"删除临时文件 {tempPicPath2} 失败: {ex.Message}");
                        }
                    }
                }

                if (processedCount > 0)
                {
                    InfoBox.ShowInfo($"马赛克特效应用完成，处理了 {processedCount} 张图片");
                    return new { success = true, message = $"马赛克特效应用完成，处理了 {processedCount} 张图片" };
                }
                else
                {
                    InfoBox.ShowError("马赛克特效处理失败，没有成功处理任何图片");
                    return new { success = false, message = "马赛克特效处理失败，没有成功处理任何图片" };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行马赛克特效失败: {ex.Message}", ex);
                InfoBox.ShowError($"执行马赛克特效失败: {ex.Message}");
                return new { success = false, message = $"执行马赛克特效失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// 图片填充形状特效
        /// </summary>
        private static async Task<object> ExecuteShapeCropEffect(PowerPoint.ShapeRange range)
        {


            // Fills shapes 2 to n of the selection with a PNG export of shape 1, then sizes and
            // offsets that picture fill to line up with shape 1's bounds on the slide. The targets
            // are renamed with an _index suffix for distinct lookups and renamed back afterwards.
            // A failure on one target is logged and skipped. The temporary image is deleted in the
            // finally block whatever the outcome.
            try
            {
                PowerPoint.Application app = PptHandler.Instance.pptApp;
                PowerPoint.Selection sel = app.ActiveWindow.Selection;
                PowerPoint.Slide cslide = (PowerPoint.Slide)app.ActiveWindow.View.Slide;
                string pp = ((Presentation)app.ActivePresentation).Path;
                string tempPicPath = null;

                // The live selection type is checked here as well as the range size. At least two
                // shapes are needed, because shape 1 is the source and the rest are the targets.
                if (sel.Type != PowerPoint.PpSelectionType.ppSelectionShapes || range.Count < 2)
                {
                    InfoBox.ShowWarning("至少选中2个图形，并将矢量形状置于要裁剪的图片之上，形状不要旋转");
                    return new { success = false, message = "至少选中2个图形，并将矢量形状置于要裁剪的图片之上，形状不要旋转" };
                }

                int shapelen = range.Count;
                List<string> rangeNames = new List<string>();
                List<string> renamedNames = new List<string>();
                int processedCount = 0;

                try
                {
                    // 先保存所有形状的名称并重命名以避免冲突
                    string timestamp = DateTime.Now.Ticks.ToString();
                    tempPicPath = IOPath.Combine(pp, $"xshape_{timestamp}.png");

                    // Renaming starts at index 2, so renamedNames[0] belongs to range item 2. The
                    // processing loop relies on this when it reads renamedNames[i − 2].
                    for (int i = 2; i <= range.Count; i++)
                    {
                        try
                        {
                            rangeNames.Add(range[i].Name);
                            range[i].Name = range[i].Name + "_" + i;
                            renamedNames.Add(range[i].Name);
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warning($"重命名形状 {i} 失败: {ex.Message}");
                        }
                    }

                    // 导出矢量形状为临时图片
                    PowerPoint.Shape vectorShape = range[1];
                    // Only the first selected shape is exported, and that same image fills every
                    // target.
                    vectorShape.Export(tempPicPath, PowerPoint.PpShapeFormat.ppShapeFormatPNG);

                    // 处理每个选中的图片
                    for (int i = 2; i <= shapelen; i++)
                    {
                        try
                        {
                            PowerPoint.Shape targetShape = cslide.Shapes[renamedNames[i - 2]];
                            if (targetShape.Rotation == 0)
                            {
                                // 对于非旋转的图片，直接应用裁剪
                                targetShape.Fill.Visible = MsoTriState.msoTrue;
                                targetShape.Fill.UserPicture(tempPicPath);
                                targetShape.Fill.TextureTile = MsoTriState.msoFalse;
                                targetShape.Fill.RotateWithObject = MsoTriState.msoTrue;

                                // The offsets move the fill's centre onto shape 1's centre: vector
                                // centre − target edge − half the current fill size. For a vector
                                // at Left 100 and width 200 (centre 200) and a target at Left 150
                                // whose fill is 300 wide, offsetX = 200 − 150 − 150 = −100. The
                                // fill size is read before it is overwritten with the vector's
                                // width and height.
                                float offsetX = (float)vectorShape.Left + (float)vectorShape.Width / 2f - (float)targetShape.Left - (float)targetShape.PictureFormat.Crop.PictureWidth / 2f;
                                float offsetY = (float)vectorShape.Top + (float)vectorShape.Height / 2f - (float)targetShape.Top - (float)targetShape.PictureFormat.Crop.PictureHeight / 2f;
                                targetShape.PictureFormat.Crop.PictureOffsetX = offsetX;
                                targetShape.PictureFormat.Crop.PictureOffsetY = offsetY;
                                targetShape.PictureFormat.Crop.PictureHeight = vectorShape.Height;
                                targetShape.PictureFormat.Crop.PictureWidth = vectorShape.Width;
                            }
                            else
                            {
                                // 对于旋转的图片，借助粘贴的副本计算位置
                                targetShape.Copy();
                                PowerPoint.Shape newShape = cslide.Shapes.PasteSpecial(PowerPoint.PpPasteDataType.ppPastePNG, MsoTriState.msoFalse, "", 0, "", MsoTriState.msoFalse)[1];
                                newShape.Left = targetShape.Left + targetShape.Width / 2f - newShape.Width / 2f;
                                newShape.Top = targetShape.Top + targetShape.Height / 2f - newShape.Height / 2f;
                                targetShape.Fill.Visible = MsoTriState.msoTrue;
                                targetShape.Fill.UserPicture(tempPicPath);
                                targetShape.Fill.TextureTile = MsoTriState.msoFalse;
                                targetShape.Fill.RotateWithObject = MsoTriState.msoFalse;
                                float offsetX = (float)vectorShape.Left + (float)vectorShape.Width / 2f - (float)newShape.Left - (float)targetShape.PictureFormat.Crop.PictureWidth / 2f;
                                float offsetY = (float)vectorShape.Top + (float)vectorShape.Height / 2f - (float)newShape.Top - (float)targetShape.PictureFormat.Crop.PictureHeight / 2f;
                                targetShape.PictureFormat.Crop.PictureOffsetX = offsetX;
                                targetShape.PictureFormat.Crop.PictureOffsetY = offsetY;
                                targetShape.PictureFormat.Crop.PictureHeight = vectorShape.Height;
                                targetShape.PictureFormat.Crop.PictureWidth = vectorShape.Width;
                                newShape.Delete();
                            }
                            processedCount++;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"处理形状 {i} 时出错: {ex.Message}", ex);
                            // 继续处理下一个形状
                        }
                    }

                    // 恢复形状名称（如果形状还存在）
                    for (int i = 0; i < rangeNames.Count; i++)
                    {
                        // Names are restored by list position, and each one has its own try so one
                        // failure does not stop the rest.
                        try
                        {
                            if (i < renamedNames.Count && cslide.Shapes[renamedNames[i]] != null)
                            {
                                cslide.Shapes[renamedNames[i]].Name = rangeNames[i];
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warning($"恢复形状名称 {i} 失败: {ex.Message}");
                        }
                    }

                    if (processedCount > 0)
                    {
                        InfoBox.ShowInfo($"图片填充特效应用完成，处理了 {processedCount} 个形状");
                        return new { success = true, message = $"图片填充特效应用完成，处理了 {processedCount} 个形状" };
                    }
                    else
                    {
                        InfoBox.ShowError("图片填充特效处理失败，没有成功处理任何形状");
                        return new { success = false, message = "图片填充特效处理失败，没有成功处理任何形状" };
                    }
                }
                finally
                {
                    // 清理临时文件
                    try
                    {
                        if (!string.IsNullOrEmpty(tempPicPath) && File.Exists(tempPicPath))
                        {
                            File.Delete(tempPicPath);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warning($"删除临时文件 {tempPicPath} 失败: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行图片填充特效失败: {ex.Message}", ex);
                InfoBox.ShowError($"执行图片填充特效失败: {ex.Message}");
                return new { success = false, message = $"执行图片填充特效失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// 图片剪影辅助特效
        /// </summary>
        private static async Task<object> ExecuteSilhouetteEffect(PowerPoint.ShapeRange range)
        {
            // For every picture, sets the saturation effect's first parameter to 0, which removes
            // colour. It also sets the brightness/contrast effect's first parameter to 0 and its
            // second to 1. Existing effects of either type are updated in place, and missing ones
            // are inserted at position 0. Shapes that are not pictures are skipped and not
            // counted.
            try
            {
                PowerPoint.Application app = PptHandler.Instance.pptApp;
                int shapelen = range.Count;
                int processedCount = 0;

                for (int i = 1; i <= shapelen; i++)
                {
                    PowerPoint.Shape tem2 = range[i];
                    if (tem2.Type == MsoShapeType.msoPicture)
                    {
                        // 检查是否已有亮度对比度和饱和度效果,如果有则修改，没有则添加
                        if (tem2.Fill.PictureEffects.Count != 0)
                        {
                            bool count = false;
                            bool count2 = false;
                            for (int j = 1; j <= tem2.Fill.PictureEffects.Count; j++)
                            {
                                if (tem2.Fill.PictureEffects[j].Type == MsoPictureEffectType.msoEffectBrightnessContrast)
                                {
                                    PictureEffect tem = tem2.Fill.PictureEffects[j];
                                    tem.EffectParameters[1].Value = 0f;
                                    tem.EffectParameters[2].Value = 1f;
                                    count = true;
                                }
                                if (tem2.Fill.PictureEffects[j].Type == MsoPictureEffectType.msoEffectSaturation)
                                {
                                    tem2.Fill.PictureEffects[j].EffectParameters[1].Value = 0f;
                                    count2 = true;
                                }
                            }
                            if (count2 == false)
                            {
                                PictureEffect rect2 = tem2.Fill.PictureEffects.Insert(MsoPictureEffectType.msoEffectSaturation, 0);
                                rect2.EffectParameters[1].Value = 0f;
                            }
                            if (count == false)
                            {
                                PictureEffect tem = tem2.Fill.PictureEffects.Insert(MsoPictureEffectType.msoEffectBrightnessContrast, 0);
                                tem.EffectParameters[1].Value = 0f;
                                tem.EffectParameters[2].Value = 1f;
                            }
                        }
                        else
                        {
                            PictureEffect rect2 = tem2.Fill.PictureEffects.Insert(MsoPictureEffectType.msoEffectSaturation, 0);
                            rect2.EffectParameters[1].Value = 0f;

                            PictureEffect rect3 = tem2.Fill.PictureEffects.Insert(MsoPictureEffectType.msoEffectBrightnessContrast, 0);
                            rect3.EffectParameters[1].Value = 0f;
                            rect3.EffectParameters[2].Value = 1f;
                        }
                        processedCount++;
                    }
                }

                InfoBox.ShowInfo($"剪影辅助特效应用完成，处理了 {processedCount} 张图片");
                return new { success = true, message = $"剪影辅助特效应用完成，处理了 {processedCount} 张图片" };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行剪影辅助特效失败: {ex.Message}", ex);
                InfoBox.ShowError($"执行剪影辅助特效失败: {ex.Message}");
                return new { success = false, message = $"执行剪影辅助特效失败: {ex.Message}" };
            }
        }
        #endregion
        #region 位置调整
        /// <summary>
        /// Dispatcher for the position-adjustment category. Unlike the other dispatchers, it passes
        /// the payload on, because arc, tilt and pip read their options from it. Any other effect
        /// name is reported as invalid.
        /// </summary>
        private static async Task<object> ExecuteEnhancedEffects(PowerPoint.Selection sel, string selectedEffect, JToken payload)
        {
            try
            {
                PowerPoint.Slide cslide = (PowerPoint.Slide)PptHandler.Instance.pptApp.ActiveWindow.View.Slide;

                // 使用 PowerPointSelectionGuard 安全地获取选区
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var range))
                {
                    return new { success = false, message = "请先选中有效的形状对象" };
                }

                switch (selectedEffect)
                {
                    case "arc": // 图片弧化
                        return await ExecuteArcEffect(range, payload);
                    case "tilt": // 图片倾斜
                        return await ExecuteTiltEffect(range, payload);
                    case "pip": // 图片画中画
                        return await ExecutePipEffect(range, payload);
                    default:
                        InfoBox.ShowError("无效的位置调整特效");
                        return new { success = false, message = "无效的位置调整特效" };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行位置调整特效失败: {ex.Message}", ex);
                InfoBox.ShowError($"执行位置调整特效失败: {ex.Message}");
                return new { success = false, message = $"执行位置调整特效失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// 图片画中画特效
        /// </summary>
        private static async Task<object> ExecutePipEffect(PowerPoint.ShapeRange range, JToken payload)
        {
            // Turns each selected picture into a picture-in-picture. A duplicate becomes the
            // background: it is either stretched to fill the slide or enlarged to 1.5× the
            // picture. The background is optionally blurred (30) and darkened (brightness −0.43).
            // The original is brought to the front, and the two are aligned and grouped. Shapes
            // that are not pictures are skipped.
            try
            {
                PowerPoint.Application app = PptHandler.Instance.pptApp;
                PowerPoint.Slide cslide = (PowerPoint.Slide)app.ActiveWindow.View.Slide;
                int shapelen = range.Count;
                int processedCount = 0;

                // When a key is missing, the defaults are all three styles and centre alignment.
                // Any alignment value other than "center" is treated as bottom-right.
                var backgroundStyles = payload["pipBackgroundStyles"]?.ToObject<string[]>() ?? new[] { "fullscreen", "blur", "darken" };
                var pipAlignment = payload["pipAlignment"]?.ToString() ?? "center";

                bool isFullScreen = backgroundStyles.Contains("fullscreen");
                bool isBlur = backgroundStyles.Contains("blur");
                bool isDarken = backgroundStyles.Contains("darken");
                bool isCenter = pipAlignment == "center";

                for (int i = 1; i <= shapelen; i++)
                {
                    PowerPoint.Shape range0 = range[i];
                    if (range0.Type == MsoShapeType.msoPicture)
                    {
                        // 复制图片作为背景
                        PowerPoint.Shape position = range0.Duplicate()[1];

                        // 获取幻灯片尺寸
                        float sldW = app.ActivePresentation.PageSetup.SlideWidth;
                        float sldH = app.ActivePresentation.PageSetup.SlideHeight;

                        // 设置背景图片尺寸
                        if (isFullScreen)
                        {
                            // The aspect lock is released so width and height can be set
                            // separately to the slide's dimensions.
                            if (position.LockAspectRatio == MsoTriState.msoTrue)
                                position.LockAspectRatio = MsoTriState.msoFalse;
                            position.Width = sldW;
                            position.Height = sldH;
                            position.Left = 0;
                            position.Top = 0;
                            range0.ZOrder(MsoZOrderCmd.msoBringToFront);
                        }
                        else
                        {
                            // 非全屏模式，背景图片大一些
                            position.Width = range0.Width * 1.5f;
                            position.Height = range0.Height * 1.5f;
                            range0.ZOrder(MsoZOrderCmd.msoBringToFront);
                        }

                        // 应用模糊效果
                        if (isBlur)
                        {
                            ApplyBlurEffect(position, 30f);
                        }

                        // 应用压暗效果
                        if (isDarken)
                        {
                            ApplyDarkenEffect(position, -0.43f);
                        }

                        // 定位背景图片和前景图片
                        var arr = new List<string> { position.Name, range0.Name };
                        // In full-screen mode, the pair is aligned to each other with Align.
                        // Otherwise the background's position is computed. Centred: background
                        // Left = picture Left + width/2 − background width/2, so a picture at Left
                        // 100 and width 200 with a 300-wide background gives 50. Bottom-right: the
                        // background's right and bottom edges match the picture's.
                        if (isCenter)
                        {
                            if (isFullScreen)
                            {
                                cslide.Shapes.Range(arr.ToArray()).Align(MsoAlignCmd.msoAlignMiddles, MsoTriState.msoFalse);
                                cslide.Shapes.Range(arr.ToArray()).Align(MsoAlignCmd.msoAlignCenters, MsoTriState.msoFalse);
                            }
                            else
                            {
                                position.Left = range0.Left + range0.Width / 2f - position.Width / 2f;
                                position.Top = range0.Top + range0.Height / 2f - position.Height / 2f;
                            }
                        }
                        else
                        {
                            // 右下对齐
                            if (isFullScreen)
                            {
                                cslide.Shapes.Range(arr.ToArray()).Align(MsoAlignCmd.msoAlignRights, MsoTriState.msoFalse);
                                cslide.Shapes.Range(arr.ToArray()).Align(MsoAlignCmd.msoAlignBottoms, MsoTriState.msoFalse);
                            }
                            else
                            {
                                position.Left = range0.Left + range0.Width - position.Width;
                                position.Top = range0.Top + range0.Height - position.Height;
                            }
                        }
                        // 组合图片和背景
                        cslide.Shapes.Range(arr.ToArray()).Group();
                        processedCount++;
                    }
                }

                InfoBox.ShowInfo($"图片画中画特效应用完成，处理了 {processedCount} 张图片");
                return new { success = true, message = $"图片画中画特效应用完成，处理了 {processedCount} 张图片" };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行图片画中画特效失败: {ex.Message}", ex);
                InfoBox.ShowError($"执行图片画中画特效失败: {ex.Message}");
                return new { success = false, message = $"执行图片画中画特效失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// 应用模糊效果
        /// </summary>
        private static void ApplyBlurEffect(PowerPoint.Shape shape, float blurValue)
        {
            // Sets every existing blur entry on the shape's fill to blurValue, or inserts one at
            // position 0 when there is none. An empty effect list and a list without a blur end
            // the same way. Picture-in-picture calls this with 30.
            if (shape.Fill.PictureEffects.Count == 0)
            {
                PictureEffect effect = shape.Fill.PictureEffects.Insert(MsoPictureEffectType.msoEffectBlur, 0);
                effect.EffectParameters[1].Value = blurValue;
            }
            else
            {
                int flag = -1;
                for (int i = 1; i <= shape.Fill.PictureEffects.Count; i++)
                {
                    if (shape.Fill.PictureEffects[i].Type == MsoPictureEffectType.msoEffectBlur)
                    {
                        PictureEffect softe2 = shape.Fill.PictureEffects[i];
                        softe2.EffectParameters[1].Value = blurValue;
                        flag = 1;
                    }
                }
                if (flag == -1)
                {
                    PictureEffect softEdge = shape.Fill.PictureEffects.Insert(MsoPictureEffectType.msoEffectBlur, 0);
                    softEdge.EffectParameters[1].Value = blurValue;
                }
            }
        }

        /// <summary>
        /// 应用压暗效果
        /// </summary>
        private static void ApplyDarkenEffect(PowerPoint.Shape shape, float brightnessValue)
        {
            // Uses the same pattern for brightness/contrast and writes brightnessValue to the
            // first parameter only, so an existing effect's second parameter is kept.
            // Picture-in-picture passes −0.43.
            if (shape.Fill.PictureEffects.Count == 0)
            {
                PictureEffect effect = shape.Fill.PictureEffects.Insert(MsoPictureEffectType.msoEffectBrightnessContrast, 0);
                effect.EffectParameters[1].Value = brightnessValue;
            }
            else
            {
                int flag = -1;
                for (int i = 1; i <= shape.Fill.PictureEffects.Count; i++)
                {
                    if (shape.Fill.PictureEffects[i].Type == MsoPictureEffectType.msoEffectBrightnessContrast)
                    {
                        PictureEffect softe2 = shape.Fill.PictureEffects[i];
                        softe2.EffectParameters[1].Value = brightnessValue;
                        flag = 1;
                    }
                }
                if (flag == -1)
                {
                    PictureEffect brightness = shape.Fill.PictureEffects.Insert(MsoPictureEffectType.msoEffectBrightnessContrast, 0);
                    brightness.EffectParameters[1].Value = brightnessValue;
                }
            }
        }

        /// <summary>
        /// 图片倾斜特效
        /// </summary>
        private static async Task<object> ExecuteTiltEffect(PowerPoint.ShapeRange range, JToken payload)
        {
            // Shears each selected picture into a parallelogram and replaces it. tiltRatio is a
            // percentage from the payload (default 15, i.e. 0.15) and must lie within ±100.
            // tiltDirection, vertical or horizontal, decides which axis is shifted. A failure on
            // one picture is logged and skipped, and the bitmaps and temporary images are released
            // in finally. Shapes that are not pictures are ignored.
            try
            {
                PowerPoint.Application app = PptHandler.Instance.pptApp;
                PowerPoint.Selection sel = app.ActiveWindow.Selection;
                PowerPoint.Slide cslide = (PowerPoint.Slide)app.ActiveWindow.View.Slide;
                string pp = ((Presentation)app.ActivePresentation).Path;

                if (sel.Type != PowerPoint.PpSelectionType.ppSelectionShapes)
                {
                    InfoBox.ShowWarning("请先选中图片");
                    return new { success = false, message = "请先选中图片" };
                }

                int shapelen = range.Count;
                int processedCount = 0;

                string tiltDirection = payload["tiltDirection"]?.ToString() ?? "vertical";
                // A non-numeric tiltRatio makes float.Parse throw, and the outer catch reports
                // that as a failure before any picture is touched.
                float tiltRatio = float.Parse(payload["tiltRatio"]?.ToString() ?? "15") / 100.0f;

                // 验证倾斜比例
                if (Math.Abs(tiltRatio) > 1)
                {
                    InfoBox.ShowWarning("倾斜比例不能超过100%");
                    return new { success = false, message = "倾斜比例不能超过100%" };
                }

                for (int i = 1; i <= shapelen; i++)
                {
                    PowerPoint.Shape tem2 = range[i];
                    string tempPicPath = null;
                    string tempOutputPath = null;
                    Bitmap img = null;
                    Bitmap output = null;
                    PowerPoint.Shape temp = null;

                    try
                    {
                        if (tem2.Type == MsoShapeType.msoPicture)
                        {
                            // 生成唯一的临时文件路径
                            string timestamp = DateTime.Now.Ticks.ToString();
                            tempPicPath = IOPath.Combine(pp, $"xshape_{timestamp}.png");
                            tempOutputPath = IOPath.Combine(pp, $"xshape2_{timestamp}.png");

                            tem2.Copy();
                            // The pasted PNG copy only supplies the size and vertical placement
                            // for the result. The pixels come from exporting the original.
                            temp = cslide.Shapes.PasteSpecial(PowerPoint.PpPasteDataType.ppPastePNG, MsoTriState.msoFalse, "", 0, "", MsoTriState.msoFalse)[1];
                            tem2.Export(tempPicPath, PowerPoint.PpShapeFormat.ppShapeFormatPNG);

                            img = new Bitmap(tempPicPath);

                            // 图像抗锯齿处理
                            Graphics g = Graphics.FromImage(img);
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                            g.DrawImage(img, 0, 0);
                            g.Dispose();

                            // 计算输出图像尺寸和处理倾斜
                            if (tiltDirection == "vertical")
                            {
                                // Vertical tilt: the output height grows by |ratio|, and each
                                // column slides down in proportion to its x. For a 200×100 image
                                // at 0.15 the output is 200×115. Column 100 moves down by
                                // 100·0.15·100/200 = 7.5, which truncates to 7 extra rows. With a
                                // negative ratio the shift is measured from the right edge, so the
                                // left side drops most.
                                output = new Bitmap(img.Width, (int)(img.Height * (Math.Abs(tiltRatio) + 1)));
                                for (int xlen = 0; xlen < img.Width; xlen++)
                                {
                                    for (int ylen = 0; ylen < img.Height; ylen++)
                                    {
                                        Color col = img.GetPixel(xlen, ylen);
                                        double getypx1 = 0;
                                        if (tiltRatio >= 0)
                                        {
                                            getypx1 = ylen + Math.Abs(img.Height * tiltRatio) * (double)xlen / img.Width;
                                        }
                                        else
                                        {
                                            getypx1 = ylen + Math.Abs(img.Height * tiltRatio) * (double)(img.Width - xlen) / img.Width;
                                        }
                                        int getypx2 = (int)getypx1;
                                        if (getypx2 >= 0 && getypx2 < output.Height)
                                        {
                                            output.SetPixel(xlen, getypx2, col);
                                        }
                                    }
                                }
                            }
                            else if (tiltDirection == "horizontal")
                            {
                                // Horizontal tilt: the output width grows by |ratio|. A positive
                                // ratio shifts the top row most, by the factor (height −
                                // ylen)/height = 1, and the bottom row least; a negative ratio
                                // does the reverse. For a 100×50 image at 0.2 the output is
                                // 120×50, the top row shifts 20 and the middle row 10.
                                output = new Bitmap((int)(img.Width * (Math.Abs(tiltRatio) + 1)), img.Height);
                                for (int ylen = 0; ylen < img.Height; ylen++)
                                {
                                    for (int xlen = 0; xlen < img.Width; xlen++)
                                    {
                                        Color col = img.GetPixel(xlen, ylen);
                                        double getxpx1 = 0;
                                        if (tiltRatio < 0)
                                        {
                                            getxpx1 = xlen + Math.Abs(img.Width * tiltRatio) * (double)ylen / img.Height;
                                        }
                                        else
                                        {
                                            getxpx1 = xlen + Math.Abs(img.Width * tiltRatio) * (double)(img.Height - ylen) / img.Height;
                                        }
                                        int getxpx2 = (int)getxpx1;
                                        if (getxpx2 >= 0 && getxpx2 < output.Width)
                                        {
                                            output.SetPixel(getxpx2, ylen, col);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                InfoBox.ShowWarning("请选择垂直或水平方向");
                                // continue still runs the finally block below, which deletes the
                                // exported image for this picture.
                                continue;
                            }

                            // 保存处理后的图像并替换原图
                            output.Save(tempOutputPath);

                            // The result is placed at the original's Left and centred vertically
                            // on it. It is sized to the pasted copy rather than to the enlarged
                            // bitmap. The copy and the original are then deleted and the new
                            // picture is selected.
                            PowerPoint.Shape shape = cslide.Shapes.AddPicture(tempOutputPath,
                                MsoTriState.msoFalse, MsoTriState.msoTrue, tem2.Left, tem2.Top + tem2.Height / 2f - temp.Height / 2f, temp.Width, temp.Height);

                            temp.Delete();
                            tem2.Delete();
                            shape.Select(MsoTriState.msoTrue);
                            processedCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"处理第 {i} 张图片时出错: {ex.Message}", ex);
                        // 继续处理下一张图片
                    }
                    finally
                    {
                        // 确保资源被释放
                        try
                        {
                            output?.Dispose();
                            img?.Dispose();
                        }
                        catch { }

                        // 清理临时文件
                        try
                        {
                            if (!string.IsNullOrEmpty(tempPicPath) && File.Exists(tempPicPath))
                            {
                                File.Delete(tempPicPath);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warning($"删除临时文件 {tempPicPath} 失败: {ex.Message}");
                        }

                        try
                        {
                            if (!string.IsNullOrEmpty(tempOutputPath) && File.Exists(tempOutputPath))
                            {
                                File.Delete(tempOutputPath);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warning($"删除临时文件 {tempOutputPath} 失败: {ex.Message}");
                        }
                    }
                }

                if (processedCount > 0)
                {
                    InfoBox.ShowInfo($"图片倾斜特效应用完成，处理了 {processedCount} 张图片");
                    return new { success = true, message = $"图片倾斜特效应用完成，处理了 {processedCount} 张图片" };
                }
                else
                {
                    InfoBox.ShowError("图片倾斜特效处理失败，没有成功处理任何图片");
                    return new { success = false, message = "图片倾斜特效处理失败，没有成功处理任何图片" };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行图片倾斜特效失败: {ex.Message}", ex);
                InfoBox.ShowError($"执行图片倾斜特效失败: {ex.Message}");
                return new { success = false, message = $"执行图片倾斜特效失败: {ex.Message}" };
            }
        }
        private static async Task<object> ExecuteArcEffect(PowerPoint.ShapeRange range, JToken payload)
        {
            // Bends each selected picture along a circular arc that is arcSize pixels deep;
            // arcSize comes from the payload, defaults to 50 and must be between 1 and 500. The
            // exported image is redrawn into a bitmap that is arcSize larger along the bent axis.
            // The result is added centred on the slide, with its pixel counts used as point sizes.
            // Unlike tilt, the original picture stays on the slide.
            try
            {
                PowerPoint.Application app = PptHandler.Instance.pptApp;
                PowerPoint.Selection sel = app.ActiveWindow.Selection;
                PowerPoint.Slide cslide = (PowerPoint.Slide)app.ActiveWindow.View.Slide;
                string pp = ((Presentation)app.ActivePresentation).Path;

                if (sel.Type != PowerPoint.PpSelectionType.ppSelectionShapes)
                {
                    InfoBox.ShowWarning("请先选中图片");
                    return new { success = false, message = "请先选中图片" };
                }

                int shapelen = range.Count;
                int processedCount = 0;

                string arcDirection = payload["arcDirection"]?.ToString() ?? "vertical";
                // A non-numeric arcSize makes int.Parse throw, and the outer catch turns that into
                // a failure result.
                int arcSize = int.Parse(payload["arcSize"]?.ToString() ?? "50");

                // 验证弧化大小
                if (arcSize <= 0 || arcSize > 500)
                {
                    InfoBox.ShowWarning("弧化大小必须在1-500之间");
                    return new { success = false, message = "弧化大小必须在1-500之间" };
                }

                for (int i = 1; i <= shapelen; i++)
                {
                    PowerPoint.Shape tem2 = range[i];
                    string tempPicPath = null;
                    string tempPath2 = null;
                    Bitmap img = null;
                    Bitmap output = null;

                    try
                    {
                        if (tem2.Type == MsoShapeType.msoPicture)
                        {
                            // 生成唯一的临时文件路径
                            string timestamp = DateTime.Now.Ticks.ToString();
                            tempPicPath = IOPath.Combine(pp, $"xshape-1_{timestamp}.png");
                            tempPath2 = IOPath.Combine(pp, $"xshape-2_{timestamp}.png");

                            tem2.Export(tempPicPath, PowerPoint.PpShapeFormat.ppShapeFormatPNG);
                            img = new Bitmap(tempPicPath);

                            if (arcDirection == "vertical")
                            {
                                // 垂直方向弧化处理
                                output = new Bitmap(img.Width, img.Height + arcSize);
                                int halfw = img.Width / 2;
                                // t1 is the radius of the circle through a chord of half-length
                                // halfw with height arcSize: (halfw² + arcSize²)/(2·arcSize). t2
                                // is the arc's height above the chord at each column. For width
                                // 200 and arcSize 50, t1 = 125. The centre column has t2 = 50 and
                                // is not shifted. The edge column gives √(125² − 100²) = 75, so t2
                                // = 0 and it moves down 50.
                                float t1 = (float)(halfw * halfw + arcSize * arcSize) / (2f * arcSize);

                                for (int xlen = 0; xlen < img.Width; xlen++)
                                {
                                    for (int ylen = 0; ylen < img.Height; ylen++)
                                    {
                                        Color col = img.GetPixel(xlen, ylen);
                                        int t2 = 0;
                                        t2 = (int)(arcSize + Math.Sqrt(t1 * t1 - (xlen - halfw) * (xlen - halfw)) - t1);
                                        int getpyx = ylen + arcSize - t2;
                                        if (getpyx >= 0 && getpyx < output.Height)
                                        {
                                            output.SetPixel(xlen, getpyx, col);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // 水平方向弧化处理
                                output = new Bitmap(img.Width + arcSize, img.Height);
                                // Horizontal arcs use the same circle along the height, but the
                                // shift here is xlen + t2. The middle row therefore moves right by
                                // arcSize, while the top and bottom rows stay in place.
                                int halfH = img.Height / 2;
                                float t1 = (float)(halfH * halfH + arcSize * arcSize) / (2f * arcSize);

                                for (int ylen = 0; ylen < img.Height; ylen++)
                                {
                                    for (int xlen = 0; xlen < img.Width; xlen++)
                                    {
                                        Color col = img.GetPixel(xlen, ylen);
                                        int t2 = 0;
                                        t2 = (int)(arcSize + Math.Sqrt(t1 * t1 - (ylen - halfH) * (ylen - halfH)) - t1);
                                        int getpyx = xlen + t2;
                                        if (getpyx >= 0 && getpyx < output.Width)
                                        {
                                            output.SetPixel(getpyx, ylen, col);
                                        }
                                    }
                                }
                            }

                            output.Save(tempPath2);

                            // 将结果放置在幻灯片中央
                            float left = app.ActivePresentation.PageSetup.SlideWidth / 2f - output.Width / 2;
                            float top = app.ActivePresentation.PageSetup.SlideHeight / 2f - output.Height / 2;
                            cslide.Shapes.AddPicture(tempPath2,
                                MsoTriState.msoFalse, MsoTriState.msoTrue,
                                left, top,
                                output.Width, output.Height);

                            processedCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"处理第 {i} 张图片时出错: {ex.Message}", ex);
                        // 继续处理下一张图片
                    }
                    finally
                    {
                        // 确保资源被释放
                        try
                        {
                            output?.Dispose();
                            img?.Dispose();
                        }
                        catch { }

                        // 清理临时文件
                        try
                        {
                            if (!string.IsNullOrEmpty(tempPicPath) && File.Exists(tempPicPath))
                            {
                                File.Delete(tempPicPath);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warning($"删除临时文件 {tempPicPath} 失败: {ex.Message}");
                        }

                        try
                        {
                            if (!string.IsNullOrEmpty(tempPath2) && File.Exists(tempPath2))
                            {
                                File.Delete(tempPath2);
                            }
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Warning($"删除临时文件 {tempPath2} 失败: {ex.Message}");
                        }
                    }
                }

                if (processedCount > 0)
                {
                    InfoBox.ShowInfo($"图片弧化特效应用完成，处理了 {processedCount} 张图片");
                    return new { success = true, message = $"图片弧化特效应用完成，处理了 {processedCount} 张图片" };
                }
                else
                {
                    InfoBox.ShowError("图片弧化特效处理失败，没有成功处理任何图片");
                    return new { success = false, message = "图片弧化特效处理失败，没有成功处理任何图片" };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行图片弧化特效失败: {ex.Message}", ex);
                InfoBox.ShowError($"执行图片弧化特效失败: {ex.Message}");
                return new { success = false, message = $"执行图片弧化特效失败: {ex.Message}" };
            }
        }
        #endregion
        #region 其他特效
        /// <summary>
        /// Dispatcher for the remaining effects. After the same selection guard, it maps blur, path
        /// and water to shadow blur, snapping shapes to a path and the droplet style. Any other
        /// name is reported as invalid.
        /// </summary>
        private static async Task<object> ExecuteOtherEffects(PowerPoint.Selection sel, string selectedEffect, JToken payload)
        {
            try
            {
                PowerPoint.Slide cslide = (PowerPoint.Slide)PptHandler.Instance.pptApp.ActiveWindow.View.Slide;

                // 使用 PowerPointSelectionGuard 安全地获取选区
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var range))
                {
                    return new { success = false, message = "请先选中有效的形状对象" };
                }

                switch (selectedEffect)
                {
                    case "blur": // 图形模糊
                        return await ExecuteShapeBlurEffect(range);
                    case "path": // 吸附路径
                        return await ExecutePathEffect(range);
                    case "water": // 水滴质感
                        return await ExecuteWaterEffect(range);
                    default:
                        InfoBox.ShowError("无效的其他特效");
                        return new { success = false, message = "无效的其他特效" };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行其他特效失败: {ex.Message}", ex);
                InfoBox.ShowError($"执行其他特效失败: {ex.Message}");
                return new { success = false, message = $"执行其他特效失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// 图形模糊特效
        /// </summary>
        private static async Task<object> ExecuteShapeBlurEffect(PowerPoint.ShapeRange range)
        {
            // Gives every shape in the range a soft halo: an outer shadow in the shape's own fill
            // colour at 200% size, blur 32, no transparency and zero offset. Every shape is
            // counted, whatever its type.
            try
            {
                PowerPoint.Application app = PptHandler.Instance.pptApp;
                int shapelen = range.Count;
                int processedCount = 0;

                for (int i = 1; i <= shapelen; i++)
                {
                    PowerPoint.Shape tem = range[i];
                    tem.Shadow.Visible = MsoTriState.msoTrue;
                    tem.Shadow.Type = MsoShadowType.msoShadow25;
                    tem.Shadow.Style = MsoShadowStyle.msoShadowStyleOuterShadow;
                    tem.Shadow.ForeColor.RGB = tem.Fill.ForeColor.RGB;
                    tem.Shadow.Size = 200;
                    tem.Shadow.Transparency = 0f;
                    tem.Shadow.Blur = 32;
                    tem.Shadow.OffsetX = 0;
                    tem.Shadow.OffsetY = 0;
                    processedCount++;
                }

                InfoBox.ShowInfo($"形状模糊特效应用完成，处理了 {processedCount} 个形状");
                return new { success = true, message = $"形状模糊特效应用完成，处理了 {processedCount} 个形状" };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行形状模糊特效失败: {ex.Message}", ex);
                InfoBox.ShowError($"执行形状模糊特效失败: {ex.Message}");
                return new { success = false, message = $"执行形状模糊特效失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// 吸附路径特效
        /// </summary>
        private static async Task<object> ExecutePathEffect(PowerPoint.ShapeRange range)
        {
            // Declared before the try so the finally block can apply the group offsets and dispose
            // it on every exit after creation. This includes the early return when CanExecute is
            // false.
            ShapeCompositeMoveScope compositeScope = null;

            // Snaps the following selected shapes onto the vertices of the first selected shape.
            // Shape 2 goes to node 1, shape 3 to node 2 and so on, each centred on its node. The
            // first shape must be a freeform or an AutoShape. The shapes to move are looked up by
            // name through ShapeCompositeMoveScope, and a null result skips that shape without
            // counting it.
            try
            {
                PowerPoint.Application app = PptHandler.Instance.pptApp;
                PowerPoint.Slide cslide = (PowerPoint.Slide)app.ActiveWindow.View.Slide;

                int shapelen = range.Count;
                int processedCount = 0;

                // 检查选中的形状数量和类型
                if (shapelen == 0 || (range[1].Type != MsoShapeType.msoFreeform && range[1].Type != MsoShapeType.msoAutoShape) || range[1].Type == MsoShapeType.msoLine)
                {
                    InfoBox.ShowWarning("先选中一个自绘形状或线条，再选中准备吸附的图形");
                    return new { success = false, message = "先选中一个自绘形状或线条，再选中准备吸附的图形" };
                }

                // 获取目标形状（路径形状）
                PowerPoint.Shape reference = range[1];

                // 保存要处理的形状名称（路径形状后面的形状，需要跳过第一个）
                List<string> rangeName = new List<string>();
                for (int i = 2; i <= shapelen; i++)
                {
                    rangeName.Add(range[i].Name);
                }

                // 自选图形先转换为可编辑顶点的形状
                if (reference.Type == MsoShapeType.msoAutoShape)
                {
                    // An AutoShape is turned into an editable node path by inserting a corner node
                    // at index 1 and then deleting node 2. Nodes can only be read after this step.
                    reference.Nodes.Insert(1, MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingCorner, 0, 0, 0, 0, 0, 0);
                    reference.Nodes.Delete(2);
                }
                PowerPoint.ShapeNodes ller = reference.Nodes;
                List<float> sourceX = new List<float>();
                List<float> sourceY = new List<float>();

                int pointCount = ller.Count;

                // 使用安全的组移动处理器
                compositeScope = ShapeCompositeMoveScope.Create(app, rangeName, false);
                if (!compositeScope.CanExecute)
                {
                    InfoBox.ShowError(compositeScope.ErrorMessage);
                    return new { success = false, message = compositeScope.ErrorMessage };
                }

                // 选中的形状数量不多于路径点的数量
                if (shapelen <= pointCount)
                {
                    for (int i = 1; i <= shapelen - 1; i++)
                    {
                        // Points returns a two-dimensional array indexed from 1; [1,1] is the
                        // node's x and [1,2] its y.
                        float x = (ller[i].Points as float[,])[1, 1];
                        float y = (ller[i].Points as float[,])[1, 2];
                        sourceX.Add(x);
                        sourceY.Add(y);
                    }

                    for (int i = 2; i <= shapelen; i++)
                    {
                        PowerPoint.Shape shape = compositeScope.GetWorkingShape(rangeName[i - 2]);
                        if (shape != null)
                        {
                            // Each shape is centred on its node: a 40×20 shape at node (300, 200)
                            // gets Left 280 and Top 190.
                            shape.Left = sourceX[i - 2] - shape.Width / 2;
                            shape.Top = sourceY[i - 2] - shape.Height / 2;
                            processedCount++;
                        }
                    }
                }
                // 选中的形状数量比路径点多
                else
                {
                    for (int i = 1; i <= pointCount; i++)
                    {
                        float x = (ller[i].Points as float[,])[1, 1];
                        float y = (ller[i].Points as float[,])[1, 2];
                        sourceX.Add(x);
                        sourceY.Add(y);
                    }

                    // 只处理与路径点数量相同的形状
                    for (int i = 2; i <= pointCount + 1; i++)
                    {
                        PowerPoint.Shape shape = compositeScope.GetWorkingShape(rangeName[i - 2]);
                        if (shape != null)
                        {
                            shape.Left = sourceX[i - 2] - shape.Width / 2;
                            shape.Top = sourceY[i - 2] - shape.Height / 2;
                            processedCount++;
                        }
                    }
                }

                InfoBox.ShowInfo($"吸附路径特效应用完成，处理了 {processedCount} 个形状");
                return new { success = true, message = $"吸附路径特效应用完成，处理了 {processedCount} 个形状" };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行吸附路径特效失败: {ex.Message}", ex);
                InfoBox.ShowError($"执行吸附路径特效失败: {ex.Message}");
                return new { success = false, message = $"执行吸附路径特效失败: {ex.Message}" };
            }
            finally
            {
                // 应用组内偏移并释放处理器
                if (compositeScope != null)
                {
                    // Offsets are applied before Dispose, so any moves made through the working
                    // shapes are written back before the scope is released.
                    compositeScope.ApplyVirtualGroupOffsets();
                    compositeScope.Dispose();
                }
            }
        }

        /// <summary>
        /// 水滴质感特效
        /// </summary>
        private static async Task<object> ExecuteWaterEffect(PowerPoint.ShapeRange range)
        {
            // Gives each selected shape a glassy droplet look through ApplyWaterEffect. If the
            // range is empty, it instead adds a 100×90 oval at Left −100 and Top 200, which puts
            // it left of the slide's left edge, and styles that oval.
            try
            {
                PowerPoint.Slide cslide = (PowerPoint.Slide)PptHandler.Instance.pptApp.ActiveWindow.View.Slide;

                int shapelen = range.Count;
                int processedCount = 0;
                if (shapelen == 0)
                {
                    PowerPoint.Shape raindrop = cslide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, -100, 200, 100, 90);
                    ApplyWaterEffect(raindrop);
                    processedCount = 1;
                }
                else
                {
                    for (int i = 1; i <= shapelen; i++)
                    {
                        ApplyWaterEffect(range[i]);
                        processedCount++;
                    }
                }

                InfoBox.ShowInfo($"水滴质感特效应用完成，处理了 {processedCount} 个形状");
                return new { success = true, message = $"水滴质感特效应用完成，处理了 {processedCount} 个形状" };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行水滴质感特效失败: {ex.Message}", ex);
                InfoBox.ShowError($"执行水滴质感特效失败: {ex.Message}");
                return new { success = false, message = $"执行水滴质感特效失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// 应用水滴质感效果到形状
        /// </summary>
        private static void ApplyWaterEffect(PowerPoint.Shape shape)
        {
            // 形状基本填充和轮廓
            shape.Fill.OneColorGradient(MsoGradientStyle.msoGradientDiagonalDown, 1, 1f);
            // The fill becomes a one-colour diagonal gradient with both stops set to RGB 16777215,
            // which has all channels at 255. The first stop sits at 17% and is opaque; the second
            // sits at 70% and is fully transparent, so the shape fades from white to clear. A
            // 2-point outline in the same colour is also made visible.
            shape.Fill.GradientStops[1].Color.RGB = 16777215;
            shape.Fill.GradientStops[1].Position = 0.17f;
            shape.Fill.GradientStops[2].Color.RGB = 16777215;
            shape.Fill.GradientStops[2].Position = 0.7f;
            shape.Fill.GradientStops[2].Transparency = 1f;
            shape.Line.Visible = MsoTriState.msoTrue;
            shape.Line.ForeColor.RGB = 16777215;
            shape.Line.Weight = 2;

            // 阴影效果
            shape.Shadow.Type = MsoShadowType.msoShadow23;
            shape.Shadow.Style = MsoShadowStyle.msoShadowStyleOuterShadow;
            shape.Shadow.ForeColor.RGB = 0;
            shape.Shadow.Transparency = 0.44f;
            shape.Shadow.Blur = 16;
            shape.Shadow.OffsetX = -11.313708f;
            shape.Shadow.OffsetY = 11.313708f;
        }


        #endregion
        #endregion

        #region 配置管理
        /// <summary>
        /// Answers LoadConfig with the JSON stored in the PicturesSFXConfig user setting, parsed
        /// back into an object. An empty setting or unparsable JSON gives config = null. The reply
        /// carries success = true on every path, the outer catch included, so the page always gets
        /// an answer and falls back to its own defaults when config is null. The payload is only
        /// logged.
        /// </summary>
        private static JToken HandleLoadPicturesSFXConfig(JToken payload, WebViewUserControl form)
        {
            try
            {
                LogHelper.Info("=== LoadConfig 开始处理 ===");
                LogHelper.Info($"收到的payload: {payload?.ToString()}");

                string configJson = Miravik.PowerPoint.Properties.Settings.Default.PicturesSFXConfig ?? "";
                object config = null;

                if (!string.IsNullOrEmpty(configJson))
                {
                    try
                    {
                        config = Newtonsoft.Json.JsonConvert.DeserializeObject(configJson);
                        LogHelper.Info("成功加载已保存的配置");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"JSON配置解析失败: {ex.Message}", ex);
                        config = null;
                    }
                }
                else
                {
                    LogHelper.Info("没有找到保存的配置，返回null让前端使用默认值");
                    config = null;
                }

                return JToken.FromObject(new { success = true, config, message = "配置加载成功" });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载配置失败: {ex.Message}", ex);
                return JToken.FromObject(new { success = true, config = (object)null, message = "配置加载失败，使用前端默认值" });
            }
        }
        /// <summary>
        /// Stores only the option keys the effects read: category, effect, picture-in-picture
        /// styles and alignment, arc direction and size, and tilt direction and ratio. They are
        /// saved as JSON in the PicturesSFXConfig setting, and the settings are written at once.
        /// Keys absent from the payload are serialised as nulls. Errors are logged and not
        /// rethrown, so a failed save never turns a successful effect into a failure.
        /// </summary>
        private static void SavePicturesSFXConfig(JObject payload)
        {
            try
            {
                if (payload == null)
                {
                    LogHelper.Warning("保存配置失败: payload 为 null");
                    return;
                }

                LogHelper.Info($"保存配置 - 接收到的 payload: {payload.ToString()}");

                // The numeric options arcSize and tiltRatio are saved as strings, in the same form
                // the effect methods later parse with int.Parse and float.Parse.
                var config = new
                {
                    alignmentType = payload["alignmentType"]?.ToString(),
                    selectedEffect = payload["selectedEffect"]?.ToString(),
                    pipBackgroundStyles = payload["pipBackgroundStyles"]?.ToObject<string[]>(),
                    pipAlignment = payload["pipAlignment"]?.ToString(),
                    arcDirection = payload["arcDirection"]?.ToString(),
                    arcSize = payload["arcSize"]?.ToString(),
                    tiltDirection = payload["tiltDirection"]?.ToString(),
                    tiltRatio = payload["tiltRatio"]?.ToString()
                };

                string configJson = JsonConvert.SerializeObject(config);
                Miravik.PowerPoint.Properties.Settings.Default.PicturesSFXConfig = configJson;
                Miravik.PowerPoint.Properties.Settings.Default.Save();
                LogHelper.Info($"保存配置成功: {configJson}");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存配置失败: {ex.Message}", ex);
            }
        }
        #endregion
    }
}
