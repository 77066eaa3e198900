/*
 * Converts selected PowerPoint shapes or slides into pasted PNG or JPG pictures or into exported
 * image files. It also builds animated GIFs from several slides or shapes, splits GIF files into
 * frames, and adjusts the crop and size of selected pictures. Each Show method creates a WebView
 * page from the PPTHtml folder with a handler that maps the page's action string to a method,
 * mostly run through InvokeOnSTAAsync, and replies with a success/message object as a JToken.
 * Every operation reads the live selection from PptHandler.Instance.pptApp. Crop restore relies on
 * static fields shared across calls, and GIF writing goes through the nested AnimatedGifEncoder.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.PowerPoint.Common;
using Gif.Components;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Miravik.PowerPoint.Component
{
    using PowerPoint = Microsoft.Office.Interop.PowerPoint;

    /// <summary>
    /// Every member apart from the nested encoder is static. All pages created by the Show methods
    /// therefore share the same recorded crop-restore values, and two open picture-assist pages
    /// read and overwrite the same record.
    /// </summary>
    public class PictureManager
    {
        /// <summary>
        /// 无 UI 模式：对选中形状或幻灯片一键转换为 PNG/JPG 图片（不弹出 HTML 配置页）
        /// </summary>
        public static string TurnPicturesNoUi(string imageFormat = "png")
        {
            // Returns a status string instead of throwing: every early exit and the catch produce
            // a message. A count is only reported when at least one ReplaceShapeWithPicture call
            // returned true. The format argument is trimmed and lowercased, so " JPG " also
            // selects JPEG paste.
            try
            {
                PowerPoint.Application pptApp = PptHandler.Instance.pptApp;
                // Stops before touching the window when either the application or its active
                // presentation is missing. Any exception from these COM reads is caught at the
                // bottom and returned as a failure message.
                if (pptApp == null || pptApp.ActivePresentation == null)
                {
                    return "PowerPoint应用程序未初始化。";
                }

                // The null-conditional on ActiveWindow lets a missing window fall into the same
                // select-something-first message as an empty selection.
                Selection sel = pptApp.ActiveWindow?.Selection;
                if (sel == null || sel.Type == PpSelectionType.ppSelectionNone)
                {
                    return "请选中形状或幻灯片后再执行。";
                }

                // 判断是 jpg 还是 png
                string imgFormat = (imageFormat ?? "").Trim().ToLowerInvariant();
                // Only the exact string "jpg", after trimming and lowercasing, chooses JPEG paste.
                // Anything else, including null, an empty string or "jpeg", falls through to PNG.
                PpPasteDataType pasteType = imgFormat == "jpg"
                    ? PpPasteDataType.ppPasteJPG
                    : PpPasteDataType.ppPastePNG;

                // Counts only shapes whose replacement reported success, so shapes that could not
                // be pasted stay on the slide and are not counted.
                int replaced = 0;

                // 情况1：选中的是形状或元素
                if (sel.Type == PpSelectionType.ppSelectionShapes)
                {
                    // Pasted pictures go onto the slide shown in the view, which is where a shape
                    // selection lives; without a view slide there is nowhere to paste.
                    Slide slide = (Slide)pptApp.ActiveWindow.View?.Slide;
                    if (slide == null)
                    {
                        return "没有当前幻灯片。";
                    }

                    if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PowerPoint.ShapeRange srangeRaw))
                    {
                        return "请先选中有效的形状对象。";
                    }

                    int shapeCount = srangeRaw.Count;
                    // Visits shapes from last to first, mirroring the slide branch below, where
                    // the reverse order matters because every successful pass deletes a shape.
                    for (int i = shapeCount; i >= 1; i--)
                    {
                        PowerPoint.Shape curShape = srangeRaw[i];
                        if (ReplaceShapeWithPicture(slide, curShape, pasteType))
                        {
                            replaced++;
                        }
                    }

                    // Zero replacements, for example when every paste came back empty or threw, is
                    // reported as a failure rather than a zero-count success.
                    if (replaced <= 0)
                    {
                        return "选中的形状未产生可转换结果。";
                    }

                    return $"已将选中的 {replaced} 个形状转换为{imgFormat.ToUpperInvariant()}图片。";
                }

                // 情况2：选中的是幻灯片
                if (sel.Type == PpSelectionType.ppSelectionSlides)
                {
                    // Every shape on every selected slide is replaced, not just pictures. Three
                    // selected slides with five shapes each mean up to fifteen paste-and-delete
                    // passes.
                    SlideRange sranges = sel.SlideRange;
                    for (int s = 1; s <= sranges.Count; s++)
                    {
                        Slide currentSlide = sranges[s];
                        // 遍历当前幻灯片上的所有形状
                        for (int si = currentSlide.Shapes.Count; si >= 1; si--)
                        {
                            // Counting down from Shapes.Count keeps the loop correct. Each paste
                            // appends the picture after the last shape and each delete removes
                            // shape si, so shapes 1 to si-1 keep their indices. The new pictures
                            // sit above the range still to be visited and are never processed
                            // again.
                            PowerPoint.Shape curShape = currentSlide.Shapes[si];
                            if (ReplaceShapeWithPicture(currentSlide, curShape, pasteType))
                            {
                                replaced++;
                            }
                        }
                    }

                    if (replaced <= 0)
                    {
                        return "选中的幻灯片中没有可转换的形状。";
                    }

                    return $"已将选中幻灯片中的 {replaced} 个形状转换为{imgFormat.ToUpperInvariant()}图片。";
                }

                // Reached for selection types other than shapes and slides, such as a text
                // selection; the enum name is appended to the message.
                return "不支持的选区类型：" + sel.Type.ToString();
            }
            catch (Exception ex)
            {
                // An exception escaping ReplaceShapeWithPicture's own handling ends the whole run
                // here. Replacements already made stay in place, and the exception is logged
                // before its message is returned.
                LogHelper.Error("无 UI 一键转图失败", ex);
                return "转换失败：" + ex.Message;
            }
        }

        /// <summary>
        /// 将形状复制为图片粘贴，并原位替换掉原形状（自动删除多余形状）
        /// </summary>
        private static bool ReplaceShapeWithPicture(PowerPoint.Slide slide, PowerPoint.Shape sourceShape, PpPasteDataType pasteType)
        {
            // Replaces one shape with a raster copy of itself through the clipboard: copy, paste
            // special as PNG or JPG, scale the picture to its original size, center it on the
            // source, then delete the source. Null arguments, an empty paste and any exception all
            // return false instead of throwing, so callers can keep looping. The clipboard content
            // is overwritten on every call.
            try
            {
                if (slide == null || sourceShape == null)
                {
                    return false;
                }

                // 复制形状到剪贴板
                sourceShape.Copy();

                // 粘贴为图片
                PowerPoint.ShapeRange pastedRange = slide.Shapes.PasteSpecial(pasteType, MsoTriState.msoFalse, "", 0, "", MsoTriState.msoFalse);
                // A null or empty paste result means nothing was created, so the source is kept
                // and the call counts as not replaced.
                if (pastedRange == null || pastedRange.Count < 1)
                {
                    return false;
                }

                // 将粘贴后的图片设置为和原形状一样的位置和大小，并保持纵横比适应对齐
                PowerPoint.Shape picShape = pastedRange[1];
                // 让图片在原位置适应原会高度，保持宽高比
                picShape.ScaleHeight(1, MsoTriState.msoTrue, Microsoft.Office.Core.MsoScaleFrom.msoScaleFromMiddle);
                // 设置中心对齐原形状中心
                picShape.Left = sourceShape.Left + (sourceShape.Width / 2) - (picShape.Width / 2);
                // Centering reads the source's geometry, so these assignments must run before
                // sourceShape.Delete. Example: a source at Left 100, Width 200 and a picture 180
                // wide give Left = 100 + 100 - 90 = 110. The picture keeps its own size rather
                // than taking the source's.
                picShape.Top = sourceShape.Top + (sourceShape.Height / 2) - (picShape.Height / 2);

                // 删除原始形状
                sourceShape.Delete();
                // True is returned only after the delete has succeeded. A throw from Copy,
                // PasteSpecial or the sizing calls lands in the catch while the source is still on
                // the slide.
                return true;
            }
            catch
            {
                // Every failure is reduced to false without logging, so only the caller's count
                // reflects it.
                return false;
            }
        }


        /// <summary>
        /// Creates the TurnPictures page and its message handler and hands the control to the
        /// caller. ExecuteTurnPictures goes through InvokeOnSTAAsync, while LoadConfig runs
        /// directly in the handler because it only reads application settings. ShowHelp replies
        /// with null, and unknown actions get a failure object.
        /// </summary>
        public static UserControl ShowTurnPictures()
        {
            // 创建HTML对话框
            string htmlPath = Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "TurnPictures.html");
            // The page path is built from the application's current path, so the HTML must sit in
            // its PPTHtml folder.
            WebViewUserControl form = new WebViewUserControl(htmlPath);

            // 注册WebView消息处理
            form.RegisterHandler(async (action, payload, id) =>
            {
                switch (action)
                {
                    case "ExecuteTurnPictures":
                        try
                        {
                            // ExecuteTurnPictures and the workers it awaits contain no real
                            // asynchronous waits. GetAwaiter().GetResult() inside the delegate
                            // therefore gets an already finished task, and its anonymous result is
                            // converted by JToken.FromObject into the reply.
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => ExecuteTurnPictures(payload).GetAwaiter().GetResult()));
                        }
                        catch (Exception ex)
                        {
                            LogHelper.WriteLog($"处理图片转换操作时发生错误: {ex.Message}");
                            // ExecuteTurnPictures catches its own errors, so what reaches this
                            // catch comes from the dispatch or the JSON conversion. It is logged
                            // and returned as a failure with the exception message.
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }
                    case "LoadConfig":
                        // Passes the control along with the payload; HandleLoadTurnPicturesConfig
                        // only logs the payload and does not touch the control.
                        return HandleLoadTurnPicturesConfig(payload,form);

                    case "ShowHelp":
                        try
                        {
                            LogHelper.Info("收到ShowHelp请求");
                            // Each help field falls back to an empty string when its key is
                            // missing or holds JSON null, so ShowCtrlHelp always receives three
                            // non-null strings.
                            string? helpKey = payload["helpKey"]?.Value<string>() ?? "";
                            string? helpTitle = payload["helpTitle"]?.Value<string>() ?? "";
                            string? helpContent = payload["helpContent"]?.Value<string>() ?? "";

                            LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");
                            
                            try
                            {
                                LogHelper.Info("开始执行HelpManager.ShowCtrlHelp");
                                // A failure inside ShowCtrlHelp is logged and swallowed by this
                                // inner catch, so the handler still reaches the null reply below.
                                HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                LogHelper.Info("HelpManager.ShowCtrlHelp执行完成");
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"执行帮助失败: {ex.Message}", ex);
                            }
                            
                            LogHelper.Info("ShowHelp请求处理完成，返回null");
                            // Help requests return null on both the success and the failure path,
                            // so the page gets no success flag for them.
                            return null;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"处理帮助请求失败: {ex.Message}", ex);
                            return null;
                        }

                    default:
                        // Logs the whole payload together with the unknown action name before
                        // replying with a generic failure.
                        LogHelper.WriteLog($"未知操作请求: {action},{payload.ToString()}");
                        return JToken.FromObject(new { success = false, message = "未知操作请求" });
                }
            });

            return form;
        }

  

        /// <summary>
        /// Validates the two page fields, saves them as the remembered choice, then dispatches by
        /// the pair convertType and imageFormat to one of four workers. Only "single" or "batch"
        /// combined with "png" or "jpg" reaches a worker. Any other pair, such as "single" with
        /// "gif", is still written to settings and then returns the unsupported-type failure.
        /// </summary>
        private static async Task<object> ExecuteTurnPictures(JObject payload)
        {
            try
            {
                // 获取前端传递的参数
                string? convertType = payload["convertType"]?.ToString();
                string? imageFormat = payload["imageFormat"]?.ToString();
                
                // A missing key gives null and an empty value gives an empty string; both stop
                // here before anything is saved.
                if (string.IsNullOrEmpty(convertType) || string.IsNullOrEmpty(imageFormat))
                {
                    return new { success = false, message = "参数不完整" };
                }

                //保存配置
                SaveTurnPicturesConfig(convertType, imageFormat);

                // 根据转换类型和格式执行相应操作
                if (convertType == "single")
                {
                    // The comparisons are exact and case-sensitive, so "PNG" sent by the page
                    // would not match either worker.
                    if (imageFormat == "png")
                    {
                        return await ExecuteSingleToPNG();
                    }
                    else if (imageFormat == "jpg")
                    {
                        return await ExecuteSingleToJPG();
                    }
                }
                else if (convertType == "batch")
                {
                    if (imageFormat == "png")
                    {
                        return await ExecuteBatchToPNG();
                    }
                    else if (imageFormat == "jpg")
                    {
                        return await ExecuteBatchToJPG();
                    }
                }

                return new { success = false, message = "不支持的转换类型" };
            }
            catch (Exception ex)
            {
                // Only catches failures outside the workers, since each worker catches its own
                // exceptions and returns a failure object.
                return new { success = false, message = $"执行转换时发生错误: {ex.Message}" };
            }
        }

        /// <summary>
        /// Replaces the selected shapes, or every shape on the selected slides, with pasted PNG
        /// copies centered where the originals were. It reports through InfoBox as well as
        /// returning a result. Unlike TurnPicturesNoUi it makes no null checks on the application,
        /// window or view, so such cases end in the catch as a failure message.
        /// </summary>
        private static async Task<object> ExecuteSingleToPNG()
        {
            try
            {
                PowerPoint.Application pptApp = PptHandler.Instance.pptApp;
                PowerPoint.Selection sel = pptApp.ActiveWindow.Selection;
                // The view's slide is read before the selection type is checked. Only the shape
                // branch uses it; the slide branch pastes onto each selected slide instead.
                Slide slide = (Slide)pptApp.ActiveWindow.View.Slide;

                // The empty selection is reported both through InfoBox and in the returned failure
                // object.
                if (sel.Type == PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowInfo("请选中元素或幻灯片，且做好备份！");
                    return new { success = false, message = "请选中元素或幻灯片，且做好备份！" };
                }

                // 复制原形状
                if (sel.Type == PpSelectionType.ppSelectionShapes)
                {
                    if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PowerPoint.ShapeRange shapeRange))
                    {
                        return new { success = false, message = "请先选中有效的形状对象" };
                    }
                    // Each pass copies one shape, pastes it onto the view slide, centers the
                    // picture on the source and deletes the source before the next shape.
                    foreach (PowerPoint.Shape s in shapeRange)
                    {
                        s.Copy();
                        // 粘贴为图片
                        PowerPoint.Shape pic = slide.Shapes.PasteSpecial(PpPasteDataType.ppPastePNG, MsoTriState.msoFalse, "", 0, "", MsoTriState.msoFalse)[1];
                        // 设置高度自动，宽度锁定，目前无效
                        pic.ScaleHeight(1, MsoTriState.msoTrue, Microsoft.Office.Core.MsoScaleFrom.msoScaleFromMiddle);
                        // 设置中心点为原形状中心点
                        pic.Left = s.Left + (s.Width / 2) - (pic.Width / 2);
                        pic.Top = s.Top + (s.Height / 2) - (pic.Height / 2);
                        // 删除原始形状
                        s.Delete();
                        // Select with msoTrue replaces the current selection, so after the loop
                        // only the last pasted picture remains selected.
                        pic.Select(MsoTriState.msoTrue);

                    }
                    InfoBox.ShowInfo($"已成功将选中的{shapeRange.Count}个元素转换为PNG图片");
                }
                else if (sel.Type == PpSelectionType.ppSelectionSlides)
                {
                    // Every shape on each selected slide is converted, whatever its type.
                    foreach (Slide currentSlide in sel.SlideRange)
                    {
                        // Counting down keeps index i on the original shape after the paste. The
                        // pasted picture is appended after the last shape, so Shapes[i] still
                        // refers to the source when its position is read and when it is deleted.
                        for (int i = currentSlide.Shapes.Count; i >= 1; i--)
                        {
                            currentSlide.Shapes[i].Copy();
                            PowerPoint.Shape pic = currentSlide.Shapes.PasteSpecial(PpPasteDataType.ppPastePNG, MsoTriState.msoFalse, "", 0, "", MsoTriState.msoFalse)[1];
                            // 设置高度自动，宽度锁定，目前无效
                            pic.ScaleHeight(1, MsoTriState.msoTrue, Microsoft.Office.Core.MsoScaleFrom.msoScaleFromMiddle);
                            // 设置中心点为原形状中心点
                            pic.Left = currentSlide.Shapes[i].Left + (currentSlide.Shapes[i].Width / 2) - (pic.Width / 2);
                            pic.Top = currentSlide.Shapes[i].Top + (currentSlide.Shapes[i].Height / 2) - (pic.Height / 2);
                            // 删除原始形状
                            currentSlide.Shapes[i].Delete();
                        }
                    }
                    // This branch keeps no count, so the same confirmation appears whether the
                    // slides held many shapes or none.
                    InfoBox.ShowInfo("已将所选页面中的所有元素转为PNG图片");


                }

                // Success is returned for any selection other than none, including types that
                // match neither branch, in which case nothing on the slides changes.
                return new { success = true, message = "单图转PNG完成" };
            }
            catch (Exception ex)
            {
                return new { success = false, message = $"单图转PNG失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// Same procedure as ExecuteSingleToPNG with ppPasteJPG, so the pictures are JPEG copies,
        /// which carry no alpha channel. A change to either method usually has to be made in both.
        /// </summary>
        private static async Task<object> ExecuteSingleToJPG()
        {
            try
            {
                PowerPoint.Application pptApp = PptHandler.Instance.pptApp;
                PowerPoint.Selection sel = pptApp.ActiveWindow.Selection;
                Slide slide = (Slide)pptApp.ActiveWindow.View.Slide;

                if (sel.Type == PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowInfo("请选中元素或幻灯片，且做好备份！");
                    return new { success = false, message = "请选中元素或幻灯片，且做好备份！" };
                }

                // 复制原形状
                if (sel.Type == PpSelectionType.ppSelectionShapes)
                {
                    if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PowerPoint.ShapeRange shapeRange))
                    {
                        return new { success = false, message = "请先选中有效的形状对象" };
                    }
                    foreach (PowerPoint.Shape s in shapeRange)
                    {
                        s.Copy();
                        // 粘贴为图片
                        PowerPoint.Shape pic = slide.Shapes.PasteSpecial(PpPasteDataType.ppPasteJPG, MsoTriState.msoFalse, "", 0, "", MsoTriState.msoFalse)[1];
                        // 设置高度自动，宽度锁定，目前无效
                        pic.ScaleHeight(1, MsoTriState.msoTrue, Microsoft.Office.Core.MsoScaleFrom.msoScaleFromMiddle);
                        // 设置中心点为原形状中心点
                        pic.Left = s.Left + (s.Width / 2) - (pic.Width / 2);
                        pic.Top = s.Top + (s.Height / 2) - (pic.Height / 2);
                        // 删除原始形状
                        s.Delete();
                        pic.Select(MsoTriState.msoTrue);

                    }
                    InfoBox.ShowInfo($"已成功将选中的{shapeRange.Count}个元素转换为JPG图片");
                }
                else if (sel.Type == PpSelectionType.ppSelectionSlides)
                {
                    foreach (Slide currentSlide in sel.SlideRange)
                    {
                        // Same reverse walk as the PNG version: pasted JPEGs are appended after
                        // the last shape, so Shapes[i] names the source until it is deleted.
                        for (int i = currentSlide.Shapes.Count; i >= 1 ; i--)
                        {
                            currentSlide.Shapes[i].Copy();
                            PowerPoint.Shape pic = currentSlide.Shapes.PasteSpecial(PpPasteDataType.ppPasteJPG, MsoTriState.msoFalse, "", 0, "", MsoTriState.msoFalse)[1];
                            // 设置高度自动，宽度锁定，目前无效
                            pic.ScaleHeight(1, MsoTriState.msoTrue, Microsoft.Office.Core.MsoScaleFrom.msoScaleFromMiddle);
                            // 设置中心点为原形状中心点
                            pic.Left = currentSlide.Shapes[i].Left + (currentSlide.Shapes[i].Width / 2) - (pic.Width / 2);
                            pic.Top = currentSlide.Shapes[i].Top + (currentSlide.Shapes[i].Height / 2) - (pic.Height / 2);
                            // 删除原始形状
                            currentSlide.Shapes[i].Delete();
                        }
                    }
                    InfoBox.ShowInfo("已将所选页面中的所有元素转为JPG图片");
                }

                // As in the PNG version, every selection other than none ends in success,
                // including types neither branch handles.
                return new { success = true, message = "单图转JPG完成" };
            }
            catch (Exception ex)
            {
                return new { success = false, message = $"单图转JPG失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// Writes the selected shapes, or only the picture shapes on the selected slides, as PNG
        /// files into a folder beside the presentation, then opens that folder in Explorer. The
        /// slides themselves are not modified. File numbers continue from the folder's current file
        /// count, so repeated runs keep numbering upward.
        /// </summary>
        private static async Task<object> ExecuteBatchToPNG()
        {
            try
            {
                PowerPoint.Application pptApp = PptHandler.Instance.pptApp;
                PowerPoint.Selection sel = pptApp.ActiveWindow.Selection;

                if (sel.Type == PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowInfo("可选中形状和图片元素导出为PNG；选中多页幻灯片，只导出其中的图片元素");
                    return new { success = false, message = "可选中形状和图片元素导出为PNG；选中多页幻灯片，只导出其中的图片元素" };
                }

                if (sel.Type == PpSelectionType.ppSelectionShapes)
                {
                    if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PowerPoint.ShapeRange shapeRange))
                    {
                        return new { success = false, message = "请先选中有效的形状对象" };
                    }
                    // Strips the extension. "Deck.pptx" loses ".pptx" first, and the second check
                    // handles a plain "Deck.ppt". Replace removes every occurrence in the name,
                    // not only a trailing one.
                    string name = pptApp.ActivePresentation.Name;
                    if (name.Contains(".pptx"))
                    {
                        name = name.Replace(".pptx", "");

                    }
                    if (name.Contains(".ppt"))
                    {
                        name = name.Replace(".ppt", "");
                    }
                    // The output folder is the presentation's directory plus "<name> 的元素";
                    // CreateDirectory runs only when the folder is missing.
                    string path = pptApp.ActivePresentation.Path + "\\" + name + " 的元素\\";
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    // The count is read once before the loop; exporting does not change the
                    // selection.
                    int count = shapeRange.Count;
                    for (int i = 1; i <= count; i++)
                    {
                        PowerPoint.Shape s = shapeRange[i];
                        DirectoryInfo folder = new DirectoryInfo(path);
                        // The term (i - i + 1) is always 1, so the number is the folder's current
                        // file count plus one, re-read on every pass. Example: with 3 files
                        // already present, the first shape becomes <name>_4.png, the next pass
                        // counts 4 files and writes <name>_5.png.
                        int m = folder.GetFiles().Length + (i - i + 1);
                        string new_png_name = name + "_" + m.ToString();
                        s.Export(path + new_png_name + ".png", PpShapeFormat.ppShapeFormatPNG, 0, 0, PpExportMode.ppRelativeToSlide);
                    }
                    // Explorer is opened on the output folder before the InfoBox confirmation is
                    // shown.
                    System.Diagnostics.Process.Start("Explorer.exe", path);

                    InfoBox.ShowInfo($"已成功导出{count}个元素为PNG图片到文件夹：{path}");

                }
                else if (sel.Type == PpSelectionType.ppSelectionSlides)
                {
                    string name = pptApp.ActivePresentation.Name;
                    if (name.Contains(".pptx"))
                    {
                        name = name.Replace(".pptx", "");

                    }
                    if (name.Contains(".ppt"))
                    {
                        name = name.Replace(".ppt", "");
                    }
                    string path = pptApp.ActivePresentation.Path + "\\" + name + " 的元素\\";
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    // Counts only exported pictures; other shapes on the selected slides are
                    // skipped without comment.
                    int total = 0;
                    foreach (Slide currentSlide in sel.SlideRange)
                    {
                        // Forward iteration is fine here because exporting neither adds nor
                        // removes shapes.
                        for (int i = 1; i <= currentSlide.Shapes.Count; i++)
                        {
                            PowerPoint.Shape s = currentSlide.Shapes[i];
                            // Only shapes whose Type is msoPicture qualify, so a shape that merely
                            // has a picture fill is not exported.
                            if (s.Type == MsoShapeType.msoPicture)
                            {
                                DirectoryInfo folder = new DirectoryInfo(path);
                                // Same numbering rule as the shape branch: folder file count plus
                                // one, re-read after every export, so numbers run on across
                                // slides.
                                int m = folder.GetFiles().Length + (i - i + 1);
                                string new_png_name = name + "_" + m.ToString();
                                s.Export(path + new_png_name + ".png", PpShapeFormat.ppShapeFormatPNG, 0, 0, PpExportMode.ppRelativeToSlide);
                                total++;
                            }
                        }
                    }
                    System.Diagnostics.Process.Start("Explorer.exe", path);
                    InfoBox.ShowInfo($"已成功导出{total}个图片元素为PNG到文件夹：{path}");
                }

                // Success is returned even when no picture was found on the selected slides; the
                // InfoBox then shows a total of 0.
                return new { success = true, message = "批量导PNG完成" };
            }
            catch (Exception ex)
            {
                return new { success = false, message = $"批量导PNG失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// JPG counterpart of ExecuteBatchToPNG, using ppShapeFormatJPG and .jpg names in the same
        /// "&lt;name&gt; 的元素" folder. Because numbering counts every file in that folder, PNG and
        /// JPG exports share one number sequence.
        /// </summary>
        private static async Task<object> ExecuteBatchToJPG()
        {
            try
            {
                PowerPoint.Application pptApp = PptHandler.Instance.pptApp;
                PowerPoint.Selection sel = pptApp.ActiveWindow.Selection;

                if (sel.Type == PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowInfo("可选中形状和图片元素导出为JPG；选中多页幻灯片，只导出其中的图片元素");
                    return new { success = false, message = "可选中形状和图片元素导出为JPG；选中多页幻灯片，只导出其中的图片元素" };
                }

                if (sel.Type == PpSelectionType.ppSelectionShapes)
                {
                    if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PowerPoint.ShapeRange shapeRange))
                    {
                        return new { success = false, message = "请先选中有效的形状对象" };
                    }

                    string name = pptApp.ActivePresentation.Name;
                    if (name.Contains(".pptx"))
                    {
                        name = name.Replace(".pptx", "");

                    }
                    if (name.Contains(".ppt"))
                    {
                        name = name.Replace(".ppt", "");
                    }
                    string path = pptApp.ActivePresentation.Path + "\\" + name + " 的元素\\";
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    int count = shapeRange.Count;
                    for (int i = 1; i <= count; i++)
                    {
                        PowerPoint.Shape s = shapeRange[i];
                        DirectoryInfo folder = new DirectoryInfo(path);
                        // The count includes earlier PNG exports, so JPG numbers start after them
                        // as well.
                        int m = folder.GetFiles().Length + (i - i + 1);
                        string new_png_name = name + "_" + m.ToString();
                        s.Export(path + new_png_name + ".jpg", PpShapeFormat.ppShapeFormatJPG, 0, 0, PpExportMode.ppRelativeToSlide);
                    }
                    System.Diagnostics.Process.Start("Explorer.exe", path);

                    InfoBox.ShowInfo($"已成功导出{count}个元素为JPG图片到文件夹：{path}");

                }
                else if (sel.Type == PpSelectionType.ppSelectionSlides)
                {
                    string name = pptApp.ActivePresentation.Name;
                    if (name.Contains(".pptx"))
                    {
                        name = name.Replace(".pptx", "");

                    }
                    if (name.Contains(".ppt"))
                    {
                        name = name.Replace(".ppt", "");
                    }
                    string path = pptApp.ActivePresentation.Path + "\\" + name + " 的元素\\";
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    int total = 0;
                    foreach (Slide currentSlide in sel.SlideRange)
                    {
                        for (int i = 1; i <= currentSlide.Shapes.Count; i++)
                        {
                            PowerPoint.Shape s = currentSlide.Shapes[i];
                            // As in the PNG slide branch, only msoPicture shapes are exported.
                            if (s.Type == MsoShapeType.msoPicture)
                            {
                                DirectoryInfo folder = new DirectoryInfo(path);
                                int m = folder.GetFiles().Length + (i - i + 1);
                                string new_png_name = name + "_" + m.ToString();
                                s.Export(path + new_png_name + ".jpg", PpShapeFormat.ppShapeFormatJPG, 0, 0, PpExportMode.ppRelativeToSlide);
                                total++;
                            }
                        }
                    }
                    System.Diagnostics.Process.Start("Explorer.exe", path);
                    InfoBox.ShowInfo($"已成功导出{total}个图片元素为JPG到文件夹：{path}");
                }

                return new { success = true, message = "批量导JPG完成" };
            }
            catch (Exception ex)
            {
                return new { success = false, message = $"批量导JPG失败: {ex.Message}" };
            }
        }

        // 保存图片转换配置到Settings
        private static void SaveTurnPicturesConfig(string convertType, string imageFormat)
        {
            // Merges the latest choice into the stored TurnPicturesConfig JSON. The used type's
            // format replaces the stored one, the other type's format is carried over, and type
            // becomes the last one used. Example: stored single jpg and batch png, then a call
            // with ("batch", "jpg"), saves type batch, single jpg and batch jpg. Unreadable JSON
            // or missing fields fall back to png, and any error only produces a log entry.
            try
            {
                // A null stored value is treated as empty, which leads straight to the png
                // defaults.
                string currentConfig = Properties.Settings.Default.TurnPicturesConfig ?? "";

                
                // 解析现有配置
                dynamic existingConfig = null;
                if (!string.IsNullOrEmpty(currentConfig))
                {
                    try
                    {
                        // Parsed without a target type, so the result is a JSON token read through
                        // dynamic member access below. A parse error leaves existingConfig null
                        // and the defaults apply.
                        existingConfig = JsonConvert.DeserializeObject(currentConfig);
                    }
                    catch { }
                }

                // Both formats stay png whenever the stored text is empty, unreadable or lacks the
                // field.
                string singleFormat = "png";
                string batchFormat = "png";

                // 从现有配置中获取格式
                if (existingConfig != null)
                {
                    try
                    {
                        // Dynamic access to a missing property on a JObject yields null rather
                        // than throwing; any other dynamic failure is swallowed by the catch and
                        // keeps the defaults.
                        if (existingConfig.singleImageFormat != null)
                        {
                            singleFormat = existingConfig.singleImageFormat.ToString() ?? "png";
                        }
                        if (existingConfig.batchImageFormat != null)
                        {
                            batchFormat = existingConfig.batchImageFormat.ToString() ?? "png";
                        }
                    }
                    catch { }
                }

                // 更新对应类型的格式
                if (convertType == "single")
                {
                    // A convertType other than "single" or "batch" changes neither format but is
                    // still written as the type.
                    singleFormat = imageFormat ?? "png";
                }
                else if (convertType == "batch")
                {
                    batchFormat = imageFormat ?? "png";
                }

                // 构建新的配置对象
                var newConfig = new
                {
                    type = convertType ?? "single",
                    singleImageFormat = singleFormat,
                    batchImageFormat = batchFormat
                };

                // Settings.Save persists the value on every execution, before the conversion runs,
                // so the choice is stored even if the conversion then fails.
                string configJson = JsonConvert.SerializeObject(newConfig);
                Properties.Settings.Default.TurnPicturesConfig = configJson;
                Properties.Settings.Default.Save();
                
                LogHelper.Info($"保存配置成功: {configJson}");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存配置失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 处理图片转换配置加载
        /// </summary>
        private static JToken HandleLoadTurnPicturesConfig(JToken payload, WebViewUserControl form)
        {
            // Answers the page's LoadConfig request with the stored configuration parsed as JSON,
            // or with the defaults when nothing is stored or the text cannot be parsed. Both
            // replies carry success true, so the page receives a usable config object even after
            // an error. A stored config is sent as parsed, without filling in missing fields.
            try
            {
                LogHelper.Info($"=== LoadConfig 开始处理 ===");
                LogHelper.Info($"收到的payload: {payload?.ToString()}");

                string currentConfig = Properties.Settings.Default.TurnPicturesConfig ?? "";
               
                
                object configObj;
                if (!string.IsNullOrEmpty(currentConfig))
                {
                    // 尝试解析JSON格式的配置
                    try
                    {
                        // DeserializeObject without a type returns a JSON token, which
                        // JToken.FromObject embeds unchanged under config.
                        configObj = JsonConvert.DeserializeObject(currentConfig);
                        LogHelper.Info("成功加载已保存的配置");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"JSON配置解析失败: {ex.Message}", ex);
                        // A parse failure is logged and the defaults are sent instead; the
                        // unreadable text stays in settings until the next save overwrites it.
                        configObj = GetDefaultTurnPicturesSettings();
                    }
                }
                else
                {
                    LogHelper.Info("没有找到保存的配置，使用默认配置");
                    configObj = GetDefaultTurnPicturesSettings();
                }

                return JToken.FromObject(new { success = true, config = configObj, message = "配置加载成功" });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载配置失败: {ex.Message}", ex);
                return JToken.FromObject(new { success = true, config = GetDefaultTurnPicturesSettings(), message = "配置加载失败，使用默认配置" });
            }
        }

        /// <summary>
        /// 获取默认的图片转换配置
        /// </summary>
        private static object GetDefaultTurnPicturesSettings()
        {
            // 默认转换为PNG
            return new
            {
                type = "single",
                singleImageFormat = "png",
                batchImageFormat = "png"
            };
        }

      


        /// <summary>
        /// Creates the GIF page and its handler. Screen color picking and GIF file saving run
        /// directly in the handler, while ExecuteGIFProcessing goes through InvokeOnSTAAsync. That
        /// call returns quickly because it only starts a background task, which later passes the
        /// merge or split through InvokeOnSTAAsync again.
        /// </summary>
        public static UserControl ShowGIFProcessing()
        {
            WebViewUserControl form = new WebViewUserControl(System.IO.Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "GIFProcessing.html"));

            // 注册WebView消息处理
            form.RegisterHandler(async (action, payload, id) =>
            {
                switch (action)
                {
                    case "PickScreenColor":
                        try
                        {
                            // A null result from the picker becomes a failure reply; a color is
                            // sent back as a hex string.
                            Color? pickedColor = ScreenColorPicker.ShowColorPickerSafe(120, 3);
                            if (pickedColor.HasValue)
                            {
                                string hex = ScreenColorPicker.ColorToHex(pickedColor.Value);
                                return JToken.FromObject(new { success = true, color = hex });
                            }
                            return JToken.FromObject(new { success = false, message = "未选择颜色" });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"屏幕取色失败: {ex.Message}", ex);
                            return JToken.FromObject(new { success = false, message = $"取色失败: {ex.Message}" });
                        }
                    case "SaveGifFile":
                        try
                        {
                            // SaveGifFile catches its own errors and returns failure objects, so
                            // this catch is reached only by errors outside that method's try.
                            return JToken.FromObject(await SaveGifFile(payload));
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"保存GIF文件失败: {ex.Message}", ex);
                            return JToken.FromObject(new { success = false, message = $"保存GIF文件失败: {ex.Message}" });
                        }
                    case "ExecuteGIFProcessing":
                        {
                            try
                            {
                                // The reply here is the started object from ExecuteGIFProcessing,
                                // not the outcome of the merge or split, which is reported later
                                // through InfoBox.
                                return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => ExecuteGIFProcessing(payload).GetAwaiter().GetResult()));
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"GIF处理失败: {ex.Message}", ex);
                                return JToken.FromObject(new { success = false, message = $"GIF处理失败: {ex.Message}" });
                            }
                        }
                    case "ShowHelp":
                        try
                        {
                            LogHelper.Info("收到ShowHelp请求");
                            string? helpKey = payload["helpKey"]?.Value<string>() ?? "";
                            string? helpTitle = payload["helpTitle"]?.Value<string>() ?? "";
                            string? helpContent = payload["helpContent"]?.Value<string>() ?? "";

                            LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");
                            
                            try
                            {
                                LogHelper.Info("开始执行HelpManager.ShowCtrlHelp");
                                HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                LogHelper.Info("HelpManager.ShowCtrlHelp执行完成");
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"执行帮助失败: {ex.Message}", ex);
                            }
                            
                            LogHelper.Info("ShowHelp请求处理完成，返回null");
                            return null;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"处理帮助请求失败: {ex.Message}", ex);
                            return null;
                        }
                    default:
                            // Unlike the TurnPictures handler, the unknown action is logged as an
                            // error and echoed back in the reply message.
                            LogHelper.Error($"未知的操作类型: {action}");
                            return JToken.FromObject(new { success = false, message = $"未知的操作类型: {action}" });

                }
            });

            return form;
            
        }

        /// <summary>
        /// Starts a GIF merge (featureType "text") or split (featureType "paragraph") without
        /// waiting for it and returns a started object at once. The real outcome appears only
        /// through InfoBox from the background task, so the reply never says whether the work
        /// succeeded. The frame-time check is the only validation done before the task starts.
        /// </summary>
        public static async Task<object> ExecuteGIFProcessing(JObject payload)
        {
            try
            {
                string? featureType = payload["featureType"]?.ToString();
                // The as casts give null when a key is missing or holds the wrong JSON kind.
                // ExecuteGIFMerge and ExecuteGIFDecompose then fail on the null inside their own
                // try blocks and return failure objects.
                JObject? gifOptions = payload["gifOptions"] as JObject;
                JArray? fileList = payload["fileList"] as JArray;

                // 验证参数：当帧时间低于100时，显示警告并退出
                if (featureType == "text" && gifOptions?["frameTime"]?.ToObject<int>() < 100)
                {
                    // The comparison uses a nullable int, so a missing frameTime or missing
                    // gifOptions compares as false and skips this warning; ExecuteGIFMerge then
                    // uses its default of 100. Example: 50 stops here, while 100 passes.
                    InfoBox.ShowWarning("帧时间不能小于100毫秒");
                    return new { success = false, message = "帧时间不能小于100毫秒" };
                }

                // 在后台线程中执行GIF处理
                _ = Task.Run(async () =>
                {
                     try {
                        object result = null;

                        if (featureType == "text")
                        {
                             // GetResult inside the delegate returns at once because
                             // ExecuteGIFMerge has no real asynchronous wait.
                             result = await PptStaHandler.Instance.InvokeOnSTAAsync(() => ExecuteGIFMerge(gifOptions).GetAwaiter().GetResult());
                        }
                        else if (featureType == "paragraph")
                        {
                             // fileList may be null here; ExecuteGIFDecompose treats null and
                             // empty alike and reports that no GIF was chosen.
                             result = await PptStaHandler.Instance.InvokeOnSTAAsync(() => ExecuteGIFDecompose(gifOptions, fileList).GetAwaiter().GetResult());
                        }else
                        {
                            // An unknown featureType only produces a warning, since the caller has
                            // already been told the operation started.
                            InfoBox.ShowWarning("未知的功能类型: " + featureType);
                            return;
                        }

                        if (result != null)
                        {
                            dynamic dynamicResult = result;
                            // The result is read through dynamic access, so it must expose success
                            // and message. Both workers return anonymous objects with those two
                            // members on every path.
                            bool success = (bool)dynamicResult.success;
                            string message = (string)dynamicResult.message;
                            if (success)
                            {
                                InfoBox.ShowInfo(message);
                            }
                            else
                            {
                                InfoBox.ShowError(message);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        InfoBox.ShowError("执行失败: " + ex.Message);
                    }
                });

                     // Returned as soon as Task.Run has been called; success here means only that
                     // the work was scheduled.
                     return new { success = true, message = "操作已启动，正在后台处理" };
            }
            catch (Exception ex)
            {
                // Reached for failures before the task starts, such as a frameTime value that
                // cannot be converted to an int.
                InfoBox.ShowError("执行失败: " + ex.Message);
                return new { success = false, message = "执行失败: " + ex.Message };
            }
        }

        /// <summary>
        /// Builds an animated GIF in a "&lt;name&gt; 的GIF图" folder beside the presentation, from
        /// either several selected slides or several selected shapes. Each frame is first written
        /// as a temporary image file. With onlyInPPT the GIF is inserted as a picture; otherwise
        /// the folder is opened in Explorer. Besides returning a result object, it reports through
        /// InfoBox itself.
        /// </summary>
        private static async Task<object> ExecuteGIFMerge(JObject options)
        {
            try
            {
                PowerPoint.Application app = PptHandler.Instance.pptApp;
                PowerPoint.Selection sel = app.ActiveWindow.Selection;

                // Defaults used when a key is missing: 100 ms per frame, white background, opaque,
                // repeat off, and insertion into the presentation on.
                int frameTime = options["frameTime"]?.Value<int>() ?? 100;
                string backgroundColor = options["backgroundColor"]?.ToString() ?? "#FFFFFF";
                bool transparent = options["transparent"]?.Value<bool>() ?? false;
                bool repeat = options["repeat"]?.Value<bool>() ?? false;
                bool onlyInPPT = options["onlyInPPT"]?.Value<bool>() ?? true;

                // Transparency is passed on as an opacity of 0, which CreateAnimatedGIF only looks
                // at in shape mode; the slide branch always passes 100.
                int opacity = transparent ? 0 : 100;
                var bgColor = Miravik.Common.ColorHelper.ParseColor(backgroundColor);

                string name = app.ActivePresentation.Name;
                if (name.Contains(".pptx")) name = name.Replace(".pptx", "");
                if (name.Contains(".ppt")) name = name.Replace(".ppt", "");

                string path = app.ActivePresentation.Path + Path.DirectorySeparatorChar + name + " 的GIF图" + Path.DirectorySeparatorChar;
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                DirectoryInfo folder = new DirectoryInfo(path);
                // The GIF number is the folder's file count plus one. The temporary frame files
                // reuse this number and count upward from it, differing from the GIF by extension.
                // Example: an empty folder gives <name>_1.gif with frames <name>_1.jpg,
                // <name>_2.jpg and so on.
                int gif_num = folder.GetFiles().Length + 1;
                string gif_path = path + name + "_" + gif_num + ".gif";

                // Requires at least two selected slides. A single selected slide matches neither
                // this branch nor the shape branch and gets the warning at the end.
                if (sel.Type == PpSelectionType.ppSelectionSlides && sel.SlideRange.Count > 1)
                {
                    Slides slides = app.ActivePresentation.Slides;
                    SlideRange slsranges = sel.SlideRange;
                    int totalslides = slsranges.Count;

                    // 同时获取宽度和高度，防止长宽比变形
                    float ppWidth = app.ActivePresentation.PageSetup.SlideWidth;
                    float ppHeight = app.ActivePresentation.PageSetup.SlideHeight;

                    // Used only for the inserted picture's size; the slides are exported with 0
                    // passed for both size arguments.
                    int exportW = 800;
                    // 计算高度：保持幻灯片原始比例
                    // (例如 800 * 0.5625 = 450)
                    int exportH = (int)(exportW * ppHeight / ppWidth);


                    // Collects the selected slides' indices, since the selection's order can
                    // differ from the slide order.
                    int[] slist = new int[slsranges.Count];
                    for (int i = 1; i <= slsranges.Count; i++)
                    {
                        slist[i - 1] = slsranges[i].SlideIndex;
                    }
                    //如果是倒序
                    if (slist[0] > slist[1])
                    {
                        // Only the first two indices are compared, which is possible because this
                        // branch needs at least two slides; when the first is higher the whole
                        // array is sorted ascending. Example: a selection reported as 7, 5, 6
                        // becomes 5, 6, 7, while 5, 7, 6 keeps its order.
                        Array.Sort(slist);
                    }

                    //输出时不选中，否则gif动画有问题
                    sel.Unselect();
                    // After clearing the selection, selects the slides again in slist order before
                    // any frame is exported.
                    slides.Range(slist).Select();

                    List<string> outFileList = new List<string>();
                    for (int s = 1; s <= totalslides; s++)
                    {
                        // Frames follow slist, so the GIF shows the slides in that order; each
                        // slide goes to its own numbered JPEG.
                        Slide sl = slides[slist[(s - 1)]];
                        string outJpeg = path + name + "_" + gif_num + ".jpg";
                        sl.Export(outJpeg, "jpg", 0, 0);
                        outFileList.Add(outJpeg);
                        gif_num++;
                    }

                    // Slide frames use plain mode: a fixed white background and opacity 100, with
                    // each frame sized like its JPEG, so the page's background and transparency
                    // options do not apply.
                    CreateAnimatedGIF(outFileList, gif_path, frameTime, "#FFFFFF", 100, repeat);

                    // 删除临时JPEG文件，避免残留文件影响后续处理
                    foreach (string jpgFile in outFileList)
                    {
                        // The JPEGs are deleted only after CreateAnimatedGIF has finished reading
                        // them. If it throws, the outer catch skips this cleanup and the files
                        // stay in the folder.
                        if (File.Exists(jpgFile))
                        {
                            File.Delete(jpgFile);
                        }
                    }

                    if (onlyInPPT)
                    {
                        // The GIF goes onto the slide whose number is that of the first selected
                        // slide, used as an index into Slides.
                        int index = slsranges[1].SlideNumber;
                        // Inserted embedded, neither linked nor kept outside the document, at Left
                        // -exportW, so it starts fully left of the slide, sized exportW by
                        // exportH.
                        PowerPoint.Shape pic = slides[index].Shapes.AddPicture(
                            gif_path,
                            MsoTriState.msoFalse,
                            MsoTriState.msoTrue,
                            -exportW,
                            0,
                            exportW,
                            exportH
                        );

                        // 强制重置图片比例
                        // 如果导出的GIF因为某种原因比例不对，强制设为满屏
                        if (exportW > app.ActivePresentation.PageSetup.SlideWidth)
                        {
                            // 如果导出的帧是完整的幻灯片，直接铺满
                            pic.LockAspectRatio = MsoTriState.msoTrue;
                            // This resize applies only when the slide is narrower than 800 points.
                            // The width is then set to the slide width with aspect ratio locked,
                            // so the height follows, and the picture moves to the top-left corner.
                            // Example: a 720-point slide gives width 720 and height exportH × 720
                            // / 800.
                            pic.Width = app.ActivePresentation.PageSetup.SlideWidth;

                            pic.Left = 0;
                            pic.Top = 0;
                        }

                        try
                        {
                            // Selection errors are ignored because the picture is already
                            // inserted; the slide is selected first and the picture 100 ms later.
                            slides[index].Select();
                            System.Threading.Thread.Sleep(100);
                            pic.Select(MsoTriState.msoTrue);
                        }
                        catch (Exception) // 捕获所有可能的异常类型
                        {
                            // 简单忽略，不执行任何操作
                        }
                        // Because the picture is embedded, its GIF file is deleted afterwards. The
                        // folder is deleted too when GetFiles, reading it again at this point,
                        // finds nothing left.
                        File.Delete(gif_path);
                        // 检查文件夹是否为空
                        if (folder.GetFiles().Length == 0)
                        {
                            Directory.Delete(path, true);
                        }
                    }
                    else
                    {
                        // When the GIF is not inserted it stays in the folder, which is opened in
                        // Explorer.
                        System.Diagnostics.Process.Start("Explorer.exe", path);
                    }
                }
                else if (sel.Type == PpSelectionType.ppSelectionShapes)
                {
                    // Shape frames come from the slide shown in the view, where the selected
                    // shapes are.
                    Slide slide = (Slide)app.ActiveWindow.View.Slide;
                    if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PowerPoint.ShapeRange shapesRaw))
                    {
                        return new { success = false, message = "请先选中有效的形状对象" };
                    }
                    int shapecount = shapesRaw.Count;

                    // An animation needs at least two shapes, so a single shape gets a warning.
                    if (shapecount < 2)
                    {
                        InfoBox.ShowWarning("请选中多张图片");
                        return new { success = false, message = "请选中多张图片" };
                    }

                    List<int> widthlist = new List<int>();
                    List<int> heightlist = new List<int>();
                    List<string> outFileList = new List<string>();
                    Bitmap bit = null;
                    float resolutionX = 0, resolutionY = 0;

                    // Each shape is exported to a temporary PNG and opened once only to read its
                    // pixel size. The bitmap is disposed right away so the file is not held open
                    // when CreateAnimatedGIF reads it and the cleanup deletes it.
                    for (int s = 1; s <= shapecount; s++)
                    {
                        PowerPoint.Shape ss = shapesRaw[s];
                        var outputpic = path + name + "_" + gif_num + ".png";
                        ss.Export(outputpic, PpShapeFormat.ppShapeFormatPNG, 0, 0, PpExportMode.ppRelativeToSlide);
                        bit = new Bitmap(outputpic);
                        widthlist.Add(bit.Width);
                        heightlist.Add(bit.Height);

                        // 记录第一张图片的分辨率
                        if (resolutionX == 0)
                        {
                            // Only the first image's DPI is kept, and every canvas frame is later
                            // given it.
                            resolutionX = bit.HorizontalResolution;
                            resolutionY = bit.VerticalResolution;
                        }

                        bit.Dispose();
                        outFileList.Add(outputpic);
                        gif_num++;
                    }

                    // The canvas takes the largest width and the largest height independently.
                    // Example: images of 300×200 and 250×400 give a 300×400 canvas, with each
                    // image drawn centered on it.
                    int width = widthlist.Max();
                    int height = heightlist.Max();

                    // Shape mode: frames are centered on the canvas over the chosen background
                    // color, or over white marked transparent when opacity is 0.
                    CreateAnimatedGIF(outFileList, gif_path, frameTime, backgroundColor, opacity, repeat, true, width, height, resolutionX, resolutionY);

                    // 删除临时PNG文件，避免残留文件影响后续处理
                    foreach (string pngFile in outFileList)
                    {
                        if (File.Exists(pngFile))
                        {
                            File.Delete(pngFile);
                        }
                    }

                    if (onlyInPPT)
                    {
                        // The pixel sizes are passed as point sizes, and the picture starts at
                        // -width, left of the slide that holds the shapes.
                        PowerPoint.Shape pic = slide.Shapes.AddPicture(
                            gif_path,
                            MsoTriState.msoFalse,
                            MsoTriState.msoTrue,
                            -width,
                            0,
                            width,
                            height
                        );

                        // Unlike the slide branch, this branch keeps the GIF file in the folder
                        // after inserting it; only the temporary PNGs were removed.
                        try
                        {
                            slide.Select();
                            System.Threading.Thread.Sleep(100);
                            pic.Select(MsoTriState.msoTrue);
                        }
                        catch (Exception) // 捕获所有可能的异常类型
                        {
                            // 简单忽略，不执行任何操作
                        }
                    }
                    else
                    {
                        System.Diagnostics.Process.Start("Explorer.exe", path);
                    }
                }
                else
                {
                    InfoBox.ShowWarning("请选中多张图片或幻灯片页面");
                    return new { success = false, message = "请选中多张图片或幻灯片页面" };
                }

                // Shown for both branches, after any insertion or Explorer launch.
                InfoBox.ShowInfo("GIF合并完成");
                return new { success = true, message = "GIF合并完成" };
            }
            catch (Exception ex)
            {
                // On this path, temporary frame files written before the failure are not removed.
                InfoBox.ShowError("GIF合并失败: " + ex.Message);
                return new { success = false, message = "GIF合并失败: " + ex.Message };
            }
        }

        /// <summary>
        /// Splits each GIF in fileList into frames through ExtractGifFramesWithDecoder, inserting
        /// them onto the current slide or leaving PNG files in the "&lt;name&gt; 的GIF图" folder.
        /// Each entry's "raw" value is a file path. Entries that are missing, not on disk, not
        /// ending in .gif, or failing to decode are logged and skipped. It fails only when no file
        /// succeeded.
        /// </summary>
        private static async Task<object> ExecuteGIFDecompose(JObject options, JArray fileList)
        {
            try
            {
                LogHelper.Info("开始执行GIF分解处理");
                
                // Frames are inserted into the presentation by default when the option is missing.
                bool importToPPT = options["importToPPT"]?.Value<bool>() ?? true;
                
                LogHelper.Info($"GIF分解参数 - 导入到PPT: {importToPPT}");
                
                if (fileList == null || fileList.Count == 0)
                {
                    LogHelper.Error("文件列表为空");
                    
                    InfoBox.ShowWarning("请选择GIF文件");
                     
                    return new { success = false, message = "请选择GIF文件" };
                }

                PowerPoint.Application app = PptHandler.Instance.pptApp;
                // Frames go onto the slide of the current selection, looked up by its SlideIndex
                // before any file is processed.
                PowerPoint.Slide slide = app.ActivePresentation.Slides[app.ActiveWindow.Selection.SlideRange.SlideIndex];
                LogHelper.Info($"当前演示文稿: {app.ActivePresentation.Name}");

                string name = app.ActivePresentation.Name;
                if (name.Contains(".pptx")) name = name.Replace(".pptx", "");
                if (name.Contains(".ppt")) name = name.Replace(".ppt", "");
                string path = app.ActivePresentation.Path + Path.DirectorySeparatorChar + name + " 的GIF图" + Path.DirectorySeparatorChar;

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                    LogHelper.Info($"创建输出目录: {path}");
                }

                int totalFrames = 0;
                int processedFiles = 0;

                foreach (JToken fileItem in fileList)
                {
                    try
                    {
                        string? file = fileItem["raw"]?.ToString();
                        LogHelper.Info($"处理文件: {file}");
                        
                        // Entries without a usable path, or whose file is gone, are skipped with a
                        // log line rather than stopping the loop.
                        if (string.IsNullOrEmpty(file) || !File.Exists(file))
                        {
                            LogHelper.Error($"文件不存在: {file}");
                            continue;
                        }

                        // ToLower makes the extension check case-insensitive, so "A.GIF" passes.
                        if (!Path.GetExtension(file).ToLower().Equals(".gif"))
                        {
                            LogHelper.Error($"不是GIF文件: {file}");
                            continue;
                        }

                        LogHelper.Info($"开始分解GIF文件: {file}");

                        // 使用Gif.Components解析GIF并逐帧导出
                        List<string> frames = await ExtractGifFramesWithDecoder(file, path, name, app, slide, importToPPT);
                        
                        // Adds the length of the list the extractor returned; see that method for
                        // which frames the list keeps.
                        totalFrames += frames.Count;
                        processedFiles++;
                        
                        LogHelper.Info($"GIF分解完成，提取{frames.Count}帧");
                    }
                    catch (Exception ex)
                    {
                        // A failure in one file is logged and the loop continues, so
                        // processedFiles counts only files that completed.
                        LogHelper.Error($"处理文件失败: {ex.Message}", ex);
                    }
                }

                // Zero completed files, whether each one was skipped or threw, is the only failure
                // result apart from an outer exception.
                if (processedFiles == 0)
                {
                    LogHelper.Error("没有成功处理任何GIF文件");
                    return new { success = false, message = "没有成功处理任何GIF文件" };
                }

                // Explorer is opened only in file mode, where the frame PNGs remain in the folder.
                if (!importToPPT)
                {
                    LogHelper.Info($"打开输出文件夹: {path}");
                    System.Diagnostics.Process.Start("Explorer.exe", path);
                }

                LogHelper.Info($"GIF分解完成！共处理{processedFiles}个文件，提取{totalFrames}帧");
                
                InfoBox.ShowInfo($"GIF分解完成！共处理{processedFiles}个文件，提取{totalFrames}帧");
                
                return new { success = true, message = $"GIF分解完成！共处理{processedFiles}个文件，提取{totalFrames}帧" };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"GIF分解失败: {ex.Message}", ex);
                
                    InfoBox.ShowError("GIF分解失败: " + ex.Message);
                  
                return new { success = false, message = $"GIF分解失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// Decodes one GIF with GifDecoder and saves every frame as
        /// &lt;presentationName&gt;_&lt;n&gt;_&lt;frame&gt;.png, where n is the folder's file count
        /// plus one at entry. In insert mode each frame is added to the slide and its file is
        /// deleted at once, and the folder is removed if it ends up empty. The returned list holds
        /// only frame files still on disk, so it is empty when importToPPT is true. Errors are
        /// logged and rethrown wrapped.
        /// </summary>
        private static async Task<List<string>> ExtractGifFramesWithDecoder(string gifPath, string outputDir, string presentationName, PowerPoint.Application app, PowerPoint.Slide slide, bool importToPPT)
        {
            var framePaths = new List<string>();
            string baseName = Path.GetFileNameWithoutExtension(gifPath);
            
            try
            {
                LogHelper.Info($"开始使用GifDecoder分解GIF: {gifPath}");
                
                DirectoryInfo folder = new DirectoryInfo(outputDir);
                // Example: with two files already in the folder, this GIF's frames are named
                // <name>_3_1.png, <name>_3_2.png and so on.
                int gif_num = folder.GetFiles().Length + 1;
                LogHelper.Info($"输出目录文件数量: {gif_num - 1}");
                
                // 创建GifDecoder实例
                GifDecoder gifDecoder = new GifDecoder();
                int readResult = gifDecoder.Read(gifPath);
                
                int frameCount = gifDecoder.GetFrameCount();
                LogHelper.Info($"GIF总帧数: {frameCount}");
                
                
                // 计算幻灯片尺寸
                float slideWidth = (float)app.ActivePresentation.PageSetup.SlideWidth / frameCount;
                // The slide width is split into one column per frame, and every frame's top is
                // half the slide height. Example: a 960-point slide and 8 frames give columns 120
                // points apart, at Left 0, 120, 240 and so on.
                float slideHeight = (float)app.ActivePresentation.PageSetup.SlideHeight * 0.5f;
                
                LogHelper.Info($"幻灯片尺寸计算 - 宽度: {slideWidth}, 高度: {slideHeight}");
                
                // 从GIF文件直接获取原始尺寸（使用System.Drawing.Image）
                System.Drawing.Image tempImage = System.Drawing.Image.FromFile(gifPath);
                // The size comes from a separate System.Drawing load that is disposed at once.
                // Each inserted frame uses these pixel numbers directly as its width and height in
                // points, independent of the column width.
                int gifHeight = tempImage.Height;
                int gifWidth = tempImage.Width;
                tempImage.Dispose();
                
                LogHelper.Info($"GIF原始尺寸 - 宽度: {gifWidth}, 高度: {gifHeight}");

                for (int i = 0; i < frameCount; i++)
                {
                    LogHelper.Info($"处理第{i+1}帧");
                    
                    // 获取当前帧
                    System.Drawing.Image frame = gifDecoder.GetFrame(i);
                    
                    // Frame numbers in the file name start at 1, while i starts at 0.
                    string frameFile = Path.Combine(outputDir, $"{presentationName}_{gif_num}_{(i + 1).ToString()}.png");

                    // 保存帧为PNG格式
                    frame.Save(frameFile, System.Drawing.Imaging.ImageFormat.Png);
                    framePaths.Add(frameFile);
                    
                    LogHelper.Info($"保存帧到: {frameFile}");

                    // In file mode the frame stays on disk and nothing is added to the slide.
                    if (importToPPT)
                    {
                        // 插入到幻灯片
                        float left = i * slideWidth;
                        float top = slideHeight;
                        
                        LogHelper.Info($"插入帧到PPT - 位置: ({left}, {top}), 尺寸: ({gifWidth}, {gifHeight})");
                        
                        slide.Shapes.AddPicture(
                            frameFile,
                            MsoTriState.msoFalse,
                            MsoTriState.msoTrue,
                            left,
                            top,
                            gifWidth,
                            gifHeight
                        );
                        
                        // 删除临时文件
                        File.Delete(frameFile);
                        // The path is dropped from the returned list once its file is deleted,
                        // which is why insert mode returns an empty list.
                        framePaths.Remove(frameFile);
                        LogHelper.Info($"删除临时文件: {frameFile}");
                    }
                }

                // Removes the output folder when it holds no files after this GIF; in file mode
                // the saved PNGs keep it.
                if (folder.GetFiles().Length == 0)
                {
                    Directory.Delete(outputDir, true);
                    LogHelper.Info($"删除空目录: {outputDir}");
                }
                
                LogHelper.Info($"GIF分解完成，共处理{frameCount}帧");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"提取GIF帧失败: {ex.Message}", ex);
                // Rethrown wrapped with the original as inner exception, so ExecuteGIFDecompose
                // logs it and moves on to the next file.
                throw new Exception($"提取GIF帧失败: {ex.Message}", ex);
            }

            return framePaths;
        }

        /// <summary>
        /// Extracts frames using System.Drawing alone. It steps through the first frame dimension
        /// with SelectActiveFrame, draws each frame onto a new bitmap of the GIF's size, and saves
        /// it as &lt;gifname&gt;_frame_NNN.png in outputDir. D3 pads the number to three digits, so
        /// frame 7 becomes _frame_007. Returns the written paths in frame order; errors are
        /// rethrown wrapped.
        /// </summary>
        private static async Task<List<string>> ExtractGifFrames(string gifPath, string outputDir)
        {
            var framePaths = new List<string>();
            string baseName = Path.GetFileNameWithoutExtension(gifPath);

            try
            {
                // The using block keeps the GIF open for all frames and closes it after the last
                // one.
                using (System.Drawing.Image gifImage = System.Drawing.Image.FromFile(gifPath))
                {
                    FrameDimension dimension = new FrameDimension(gifImage.FrameDimensionsList[0]);
                    int frameCount = gifImage.GetFrameCount(dimension);

                    for (int i = 0; i < frameCount; i++)
                    {
                        gifImage.SelectActiveFrame(dimension, i);

                        using (Bitmap frame = new Bitmap(gifImage.Width, gifImage.Height))
                        {
                            using (Graphics g = Graphics.FromImage(frame))
                            {
                                // Drawing at 0,0 onto a fresh bitmap copies whichever frame is
                                // active, so SelectActiveFrame must come first on each pass.
                                g.DrawImage(gifImage, 0, 0);
                            }

                            string framePath = Path.Combine(outputDir, $"{baseName}_frame_{(i + 1).ToString("D3")}.png");
                            frame.Save(framePath, ImageFormat.Png);
                            framePaths.Add(framePath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"提取GIF帧失败: {ex.Message}", ex);
            }

            return framePaths;
        }

        /// <summary>
        /// Lays the images out on the slide in list order, in a grid four columns wide starting at
        /// the top-left. Each image is forced to 150 by 100 points, with 10 points between cells.
        /// Example: the sixth image (i = 5) lands in row 1, column 1, at Left 160 and Top 110. An
        /// insertion error stops the layout and is rethrown wrapped.
        /// </summary>
        private static async Task InsertFramesToSlide(Slide slide, List<string> framePaths)
        {
            try
            {
                const int columns = 4;
                const int frameWidth = 150;
                const int frameHeight = 100;
                const int spacing = 10;

                for (int i = 0; i < framePaths.Count; i++)
                {
                    int row = i / columns;
                    int col = i % columns;
                    float left = col * (frameWidth + spacing);
                    float top = row * (frameHeight + spacing);

                    slide.Shapes.AddPicture(
                        framePaths[i],
                        MsoTriState.msoFalse,
                        MsoTriState.msoTrue,
                        left,
                        top,
                        frameWidth,
                        frameHeight
                    );
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"插入帧到幻灯片失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Turns image files into an animated GIF at outputPath through AnimatedGifEncoder, which
        /// here resolves to the nested class because nested types are found before types from
        /// imported namespaces. Shape mode requires isShapeMode plus positive maxWidth and
        /// maxHeight; it centers every image on a shared canvas over the background color, or over
        /// white marked transparent at opacity 0. Otherwise each frame copies its image at its own
        /// size.
        /// </summary>
        private static void CreateAnimatedGIF(List<string> imagePaths, string outputPath, int frameTime, string backgroundColor, int opacity, bool repeat, bool isShapeMode = false, int maxWidth = 0, int maxHeight = 0, float resolutionX = 0f, float resolutionY = 0f)
        {
            try
            {
                // 创建动态GIF编码器
                var gifEncoder = new AnimatedGifEncoder();
                
                // 转换背景颜色为System.Drawing.Color
                var bgColor = Miravik.Common.ColorHelper.ParseColor(backgroundColor);
                
                gifEncoder.Start(outputPath);
                gifEncoder.SetDelay(frameTime);
                // true maps to -1 and false to 0. The encoder stores the number, and only its
                // Gif.Components path passes it on.
                gifEncoder.SetRepeat(repeat ? -1 : 0);

                if (isShapeMode && maxWidth > 0 && maxHeight > 0)
                {
                    // 形状模式：设置最高质量
                    if (opacity == 0)
                    {
                        // 透明背景
                        gifEncoder.SetQuality(300); // 最高质量
                        // White is registered as the transparent color, matching the white each
                        // shape-mode frame is cleared to when opacity is 0.
                        gifEncoder.SetTransparent(Color.White);
                    }
                    else
                    {
                        // 非透明背景
                        gifEncoder.SetQuality(300); // 最高质量
                    }
                }
                else
                {
                    // 非形状模式：使用最高质量
                    gifEncoder.SetQuality(300);
                }

                // 添加图像帧
                for (int i = 0; i < imagePaths.Count; i++)
                {
                    // Each source file is opened and disposed per frame, so only one source image
                    // is held at a time; the encoder keeps its own copy of every frame.
                    using (var image = System.Drawing.Image.FromFile(imagePaths[i]))
                    {
                        Bitmap frame = null;
                        Graphics g = null;
                        
                        try
                        {
                            // 创建帧
                            if (isShapeMode && maxWidth > 0 && maxHeight > 0)
                            {
                                // The shape-mode canvas takes the common maximum size, plus the
                                // first shape image's DPI when one was recorded.
                                frame = new Bitmap(maxWidth, maxHeight);
                                
                                // 设置帧的分辨率，保持清晰度
                                if (resolutionX > 0 && resolutionY > 0)
                                {
                                    frame.SetResolution(resolutionX, resolutionY);
                                }
                            }
                            else
                            {
                                // Plain mode copies the source's size and DPI and skips the
                                // background fill below.
                                frame = new Bitmap(image.Width, image.Height);
                                
                                // 设置帧的分辨率，保持清晰度
                                frame.SetResolution(image.HorizontalResolution, image.VerticalResolution);
                            }
                            
                            g = Graphics.FromImage(frame);
                            
                            // 设置高质量渲染
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = SmoothingMode.HighQuality;
                            
                            // 设置背景
                            if (isShapeMode && maxWidth > 0 && maxHeight > 0)
                            {
                                if (opacity == 0)
                                {
                                    // 绘制白色背景作为透明GIF的颜色键
                                    g.Clear(Color.White);
                                    // 设置透明区域 - 这对于透明GIF至关重要
                                    g.CompositingMode = CompositingMode.SourceOver;
                                    g.CompositingQuality = CompositingQuality.HighQuality;
                                }
                                else
                                {
                                    // 非透明背景：使用指定背景色
                                    g.Clear(bgColor);
                        }
                    }

                            // 计算居中位置
                            if (isShapeMode && maxWidth > 0 && maxHeight > 0)
                            {
                                
                                // 居中绘制图片
                                int x = (maxWidth - image.Width) / 2;
                                // Centering uses integer division. Example: a 200×100 image on a
                                // 300×400 canvas is drawn at x = 50, y = 150.
                                int y = (maxHeight - image.Height) / 2;
                                g.DrawImage(image, x, y);
                            }
                            else
                            {
                                // 非形状模式：直接绘制图片
                                g.DrawImage(image, 0, 0);
                            }
                            
                            // AddFrame stores a copy, which is why the finally block can dispose
                            // frame right after this call.
                            gifEncoder.AddFrame(frame);
                        }
                        finally
                        {
                            // The Graphics is disposed before its bitmap, also when drawing
                            // throws.
                            g?.Dispose();
                            frame?.Dispose();
                        }
                    }
                    }
                    
                // Finish writes the file from all collected frames and then disposes its copies.
                gifEncoder.Finish();
            }
            catch (Exception ex)
            {
                InfoBox.ShowError("创建GIF失败: " + ex.Message);
                // The error is reported through InfoBox, and the rethrown exception keeps only the
                // message, not the inner exception.
                throw new Exception($"创建GIF失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Inserts the image at gifPath on the slide in the active view, embedded and stretched to
        /// the full slide width and height from the top-left corner, then selects it alone. Errors
        /// are reported through InfoBox and rethrown with the message only.
        /// </summary>
        private static void InsertGIFToSlide(PowerPoint.Application app, string gifPath)
        {
            try
            {
                var slide = (PowerPoint.Slide)app.ActiveWindow.View.Slide;
                var shapes = slide.Shapes;

                float slideWidth = app.ActivePresentation.PageSetup.SlideWidth;
                float slideHeight = app.ActivePresentation.PageSetup.SlideHeight;

                var pic = shapes.AddPicture(
                    gifPath,
                    MsoTriState.msoFalse,
                    MsoTriState.msoTrue,
                    0,
                    0,
                    slideWidth,
                    slideHeight
                );

                pic.Select(MsoTriState.msoTrue);
            }
            catch (Exception ex)
            {
                InfoBox.ShowError("插入GIF到幻灯片失败: " + ex.Message);
                throw new Exception($"插入GIF到幻灯片失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 保存GIF文件到指定目录
        /// </summary>
        public static async Task<object> SaveGifFile(JObject payload)
        {
            // Stores a file sent from the page as base64 text under the application's
            // Resources\Gif folder, in a subfolder named by the current day in yyyy-MM-dd form,
            // and returns where it went. A name whose full path leaves that folder is rejected,
            // and an existing file of the same name makes the new one get an _HHmmss suffix.
            // Invalid base64 throws and comes back as a failure from the catch.
            try
            {
                LogHelper.Info("开始保存GIF文件");

                string? fileName = payload["fileName"]?.ToString();
                string? fileContent = payload["fileContent"]?.ToString();
                byte[]? fileBytes = null;
                if (!string.IsNullOrEmpty(fileContent))
                {
                    // A missing or empty content string leaves fileBytes null, which the next
                    // check reports together with a missing name.
                    fileBytes = Convert.FromBase64String(fileContent);
                }

                if (string.IsNullOrEmpty(fileName) || fileBytes == null)
                {
                    LogHelper.Error("文件名或文件内容为空");
                    return new { success = false, message = "文件名或文件内容为空" };
                }

                // 创建Resources\Gif目录下的日期文件夹（应用程序目录下）
                string dateFolder = DateTime.Now.ToString("yyyy-MM-dd");
                string gifPath = Path.Combine(MiravikInfo.CurrentPath, "Resources", "Gif", dateFolder);
                
                if (!Directory.Exists(gifPath))
                {
                    Directory.CreateDirectory(gifPath);
                    LogHelper.Info("创建GIF文件夹: " + gifPath);
                }

                // 生成文件名（避免重复）
                string originalFileName = fileName;
                string filePath = Path.Combine(gifPath, fileName);

                // 文件必须位于日期文件夹内
                string gifRoot = Path.GetFullPath(gifPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // Full paths are compared case-insensitively against the root with a trailing
                // separator. Names such as "..\x.gif", a rooted path (which Path.Combine returns
                // unchanged), or a sibling folder whose name merely starts the same way all fail.
                if (!Path.GetFullPath(filePath).StartsWith(gifRoot, StringComparison.OrdinalIgnoreCase))
                {
                    LogHelper.Error("文件名无效: " + fileName);
                    return new { success = false, message = "文件名无效" };
                }
                
                // 如果文件已存在，添加时间戳
                if (File.Exists(filePath))
                {
                    string nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
                    string extension = Path.GetExtension(fileName);
                    string timestamp = DateTime.Now.ToString("HHmmss");
                    // The suffix is the current hour, minute and second as six digits, so "a.gif"
                    // becomes "a_" plus those digits plus ".gif".
                    string newFileName = $"{nameWithoutExt}_{timestamp}{extension}";
                    filePath = Path.Combine(gifPath, newFileName);
                    LogHelper.Info("文件已存在，使用时间戳文件名: " + newFileName);
                }

                // 保存文件
                File.WriteAllBytes(filePath, fileBytes);
                LogHelper.Info("GIF文件保存成功: " + filePath);

                // savePath is the final path, which differs from the sent name when the suffix was
                // added; originalName echoes the name as sent.
                return new { success = true, savePath = filePath, originalName = originalFileName, message = "文件保存成功" };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存GIF文件失败: {ex.Message}", ex);
                return new { success = false, message = $"保存GIF文件失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// GIF动画编码器实现
        /// </summary>
        public class AnimatedGifEncoder
        {
            /// <summary>
            /// Buffers frames in memory and writes them in one go. The setters only store values,
            /// AddFrame keeps a copy of each bitmap, and Finish hands everything to the first GIF
            /// writer that works. This list holds those copies until Finish disposes them.
            /// </summary>
            private List<Bitmap> frames = new List<Bitmap>();
            private string filePath;
            private int delay;
            private int repeat;
            private int quality = 100;
            /// <summary>
            /// Null means no transparent color. Only the Gif.Components path and the static
            /// fallback read it.
            /// </summary>
            private System.Drawing.Color? transparentColor = null;

            /// <summary>
            /// Only records the output path; nothing is written until Finish.
            /// </summary>
            public void Start(string path)
            {
                filePath = path;
            }

            /// <summary>
            /// Stored in milliseconds and passed unchanged to whichever library writes the file.
            /// </summary>
            public void SetDelay(int delayMs)
            {
                this.delay = delayMs;
            }

            /// <summary>
            /// Stored as given; only the Gif.Components path passes it on.
            /// </summary>
            public void SetRepeat(int repeatCount)
            {
                this.repeat = repeatCount; // -1=不重复，0=无限循环
            }

            /// <summary>
            /// Clamps into the range 1 to 100. Example: 300 is stored as 100 and 0 as 1.
            /// </summary>
            public void SetQuality(int qualityValue)
            {
                this.quality = Math.Max(1, Math.Min(100, qualityValue));
            }

            public void SetTransparent(System.Drawing.Color color)
            {
                this.transparentColor = color;
            }

            /// <summary>
            /// Stores new Bitmap(frame), a separate bitmap, so callers may dispose their own frame
            /// immediately.
            /// </summary>
            public void AddFrame(Bitmap frame)
            {
                frames.Add(new Bitmap(frame));
            }

            /// <summary>
            /// With no frames it throws before writing. The finally block disposes and clears the
            /// stored frames in every case, so a second Finish without new AddFrame calls throws.
            /// </summary>
            public void Finish()
            {
                try
                {
                    if (frames.Count == 0)
                    {
                        throw new Exception("没有帧数据可以保存");
                    }

                    // 使用AnimatedGif库创建动态GIF
                    CreateAnimatedGif();
                }
                finally
                {
                    // 清理资源
                    foreach (var frame in frames)
                    {
                        frame?.Dispose();
                    }
                    frames.Clear();
                }
            }

            /// <summary>
            /// Any exception from the animated writers, including the one thrown when neither
            /// library is found, is caught and replaced by the static fallback. Finish then
            /// completes with a single-image GIF, and callers cannot tell which writer produced the
            /// file.
            /// </summary>
            private void CreateAnimatedGif()
            {
                try
                {
                    // 优先使用AnimatedGif库创建真正的动画GIF
                    CreateRealAnimatedGif();
                }
                catch (Exception ex)
                {
                    // 如果AnimatedGif库失败，尝试静态GIF
                    CreateStaticGif();
                }
            }

            /// <summary>
            /// Tries two GIF libraries, located by reflection with Type.GetType and
            /// assembly-qualified names, which returns null when the type cannot be found. The
            /// first, AnimatedGif, receives only the path and delay, so repeat and transparency are
            /// not given to it. The second, Gif.Components' encoder, receives path, delay, repeat,
            /// the optional transparent color and every frame. If neither completes, it throws.
            /// </summary>
            private void CreateRealAnimatedGif()
            {
                // 尝试使用AnimatedGif库
                try
                {
                    var animatedGifType = System.Type.GetType("AnimatedGif.AnimatedGif, AnimatedGif");
                    if (animatedGifType != null)
                    {
                        // 使用AnimatedGif库
                        var createMethod = animatedGifType.GetMethod("Create", new System.Type[] { typeof(string), typeof(int) });
                        if (createMethod != null)
                        {
                            // The object from Create is cast to IDisposable, fed frame by frame
                            // and disposed when the using block ends. If it is not IDisposable,
                            // the cast gives null and the GetType call throws, which moves on to
                            // the second library.
                            using (var gifStream = createMethod.Invoke(null, new object[] { filePath, delay }) as System.IDisposable)
                            {
                                var addFrameMethod = gifStream.GetType().GetMethod("AddFrame", new System.Type[] { typeof(Bitmap), typeof(int) });
                                if (addFrameMethod != null)
                                {
                                    foreach (var frame in frames)
                                    {
                                        addFrameMethod.Invoke(gifStream, new object[] { frame, delay });
                                    }
                                }
                            }
                            return; // 成功使用AnimatedGif库
                        }
                    }
                }
                catch (Exception ex)
                {
                    // AnimatedGif库失败，继续尝试其他方案
                }

                // 尝试使用第二个动态GIF库
                try
                {
                    // Gif.Components is also imported at the top of the file, but this path still
                    // reaches the encoder by reflection on its name.
                    var gifEncoderType = System.Type.GetType("Gif.Components.AnimatedGifEncoder, Gif.Components");
                    if (gifEncoderType != null)
                    {
                        // 使用Gif.Components库
                        var encoder = System.Activator.CreateInstance(gifEncoderType);
                        var startMethod = gifEncoderType.GetMethod("Start", new System.Type[] { typeof(string) });
                        var setDelayMethod = gifEncoderType.GetMethod("SetDelay", new System.Type[] { typeof(int) });
                        var setRepeatMethod = gifEncoderType.GetMethod("SetRepeat", new System.Type[] { typeof(int) });
                        var setTransparentMethod = gifEncoderType.GetMethod("SetTransparent", new System.Type[] { typeof(System.Drawing.Color) });
                        var addFrameMethod = gifEncoderType.GetMethod("AddFrame", new System.Type[] { typeof(Bitmap) });
                        var finishMethod = gifEncoderType.GetMethod("Finish");

                        // All five core methods must exist; SetTransparent is optional and is only
                        // called when a color was set.
                        if (startMethod != null && setDelayMethod != null && setRepeatMethod != null && 
                            addFrameMethod != null && finishMethod != null)
                        {
                            startMethod.Invoke(encoder, new object[] { filePath });
                            setDelayMethod.Invoke(encoder, new object[] { delay });
                            setRepeatMethod.Invoke(encoder, new object[] { repeat });
                            
                            if (transparentColor.HasValue && setTransparentMethod != null)
                            {
                                setTransparentMethod.Invoke(encoder, new object[] { transparentColor.Value });
                            }
                            
                            foreach (var frame in frames)
                            {
                                addFrameMethod.Invoke(encoder, new object[] { frame });
                            }
                            finishMethod.Invoke(encoder, null);
                            return; // 成功使用第二个动态GIF库
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Gif.Components库也失败了
                }

                // 如果都失败了，抛出异常
                try
                {
                    // Throwing and rethrowing in place behaves like a plain throw;
                    // CreateAnimatedGif catches it and writes the static GIF.
                    throw new Exception("未找到可用的动态GIF库，请检查库的集成");
                }
                catch (Exception ex)
                {
                    throw;
                }
            }

            /// <summary>
            /// Fallback that draws every stored frame in order, at 0,0, onto one bitmap the size of
            /// the first frame, then saves it as a single-image GIF. The canvas is first cleared to
            /// the transparent color when one is set, else white. Each later frame paints over the
            /// earlier ones, so with opaque frames the last one is what shows.
            /// </summary>
            private void CreateStaticGif()
            {
                // 创建第一帧作为基础
                var firstFrame = frames[0];
                
                // 创建最终的静态GIF
                using (var finalBitmap = new Bitmap(firstFrame.Width, firstFrame.Height))
                {
                    using (var g = Graphics.FromImage(finalBitmap))
                    {
                        // 设置高质量渲染
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.SmoothingMode = SmoothingMode.HighQuality;
                        
                        // 设置背景
                        if (transparentColor.HasValue)
                        {
                            g.Clear(transparentColor.Value);
                        }
                        else
                        {
                            g.Clear(Color.White);
                        }
                        
                        // 绘制所有帧
                        foreach (var strip in frames)
                        {
                            g.DrawImage(strip, 0, 0);
                        }
                    }
                    
                    // 保存为GIF格式
                    finalBitmap.Save(filePath, ImageFormat.Gif);
                }
            }

            /// <summary>
            /// Scans the installed GDI+ decoders for the one whose format GUID matches GIF and
            /// returns it, or null when none matches.
            /// </summary>
            private ImageCodecInfo GetGifCodec()
            {
                var codecs = ImageCodecInfo.GetImageDecoders();
                foreach (var codec in codecs)
                {
                    if (codec.FormatID == ImageFormat.Gif.Guid)
                    {
                        return codec;
                    }
                }
                return null;
            }

            /// <summary>
            /// 测试动态GIF库的集成状态
            /// </summary>
            public static bool TestAnimatedGifLibraries()
            {
                // 测试第一个动态GIF库
                try
                {
                    // Tests each reflected library by writing a red 10×10 single-frame GIF to a
                    // temp path, returning true as soon as a file exists there and deleting it
                    // afterwards; false when neither library works. The test path appends ".gif"
                    // to the name GetTempFileName returns.
                    var animatedGifType = System.Type.GetType("AnimatedGif.AnimatedGif, AnimatedGif");
                    if (animatedGifType != null)
                    {
                        // 创建一个简单的测试
                        string testPath = Path.GetTempFileName() + ".gif";
                        var createMethod = animatedGifType.GetMethod("Create", new System.Type[] { typeof(string), typeof(int) });
                        if (createMethod != null)
                        {
                            using (var gifStream = createMethod.Invoke(null, new object[] { testPath, 100 }) as System.IDisposable)
                            {
                                // 创建一个简单的测试图片
                                using (var testBitmap = new Bitmap(10, 10))
                                {
                                    using (var g = Graphics.FromImage(testBitmap))
                                    {
                                        g.Clear(Color.Red);
                                    }
                                    
                                    var addFrameMethod = gifStream.GetType().GetMethod("AddFrame", new System.Type[] { typeof(Bitmap), typeof(int) });
                                    if (addFrameMethod != null)
                                    {
                                        addFrameMethod.Invoke(gifStream, new object[] { testBitmap, 100 });
                                    }
                                }
                            }
                            
                            // 检查文件是否创建成功
                            if (File.Exists(testPath))
                            {
                                File.Delete(testPath);
                                return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // 第一个库失败，继续测试第二个
                }

                // 测试第二个动态GIF库
                try
                {
                    var gifEncoderType = System.Type.GetType("Gif.Components.AnimatedGifEncoder, Gif.Components");
                    if (gifEncoderType != null)
                    {
                        // 创建一个简单的测试
                        string testPath = Path.GetTempFileName() + ".gif";
                        var encoder = System.Activator.CreateInstance(gifEncoderType);
                        var startMethod = gifEncoderType.GetMethod("Start", new System.Type[] { typeof(string) });
                        var setDelayMethod = gifEncoderType.GetMethod("SetDelay", new System.Type[] { typeof(int) });
                        var setRepeatMethod = gifEncoderType.GetMethod("SetRepeat", new System.Type[] { typeof(int) });
                        var addFrameMethod = gifEncoderType.GetMethod("AddFrame", new System.Type[] { typeof(Bitmap) });
                        var finishMethod = gifEncoderType.GetMethod("Finish");

                        if (startMethod != null && setDelayMethod != null && setRepeatMethod != null && 
                            addFrameMethod != null && finishMethod != null)
                        {
                            // Mirrors the Gif.Components path in CreateRealAnimatedGif, but with
                            // repeat 0 and no transparent color.
                            startMethod.Invoke(encoder, new object[] { testPath });
                            setDelayMethod.Invoke(encoder, new object[] { 100 });
                            setRepeatMethod.Invoke(encoder, new object[] { 0 });
                            
                            // 创建一个简单的测试图片
                            using (var testBitmap = new Bitmap(10, 10))
                            {
                                using (var g = Graphics.FromImage(testBitmap))
                                {
                                    g.Clear(Color.Red);
                                }
                                
                                addFrameMethod.Invoke(encoder, new object[] { testBitmap });
                            }
                            
                            finishMethod.Invoke(encoder, null);
                            
                            // 检查文件是否创建成功
                            if (File.Exists(testPath))
                            {
                                File.Delete(testPath);
                                return true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // 第二个库也失败了
                }

                return false;
            }
        }

        /// <summary>
        /// Creates the picture-assist page and routes each crop or resize action to its method
        /// through InvokeOnSTAAsync. None of those methods contains a real asynchronous wait, so
        /// GetResult inside the delegate returns at once. One try wraps the whole switch, so any
        /// exception, including one from the dispatch, becomes a failure reply with the exception
        /// message.
        /// </summary>
        public static UserControl ShowPictureAssist()
        {
            WebViewUserControl form= new WebViewUserControl(System.IO.Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "PictureAssist.html"));
            // 注册WebView消息处理
            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    switch (action)
                    {
                        case "ReadPictureSize":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => ReadPictureSize().GetAwaiter().GetResult()));
                        case "ReadRestore":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => ReadRestore().GetAwaiter().GetResult()));
                        case "CenterPicture":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => CenterPicture().GetAwaiter().GetResult()));
                        case "FullPicture":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => FullPicture().GetAwaiter().GetResult()));
                        case "ScalePicture":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => ScalePicture(payload).GetAwaiter().GetResult()));
                        case "MultiplyScalePicture":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => MultiplyScalePicture(payload).GetAwaiter().GetResult()));
                        case "SetPictureHeight":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => SetPictureHeight(payload).GetAwaiter().GetResult()));
                        case "SetPictureWidth":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => SetPictureWidth(payload).GetAwaiter().GetResult()));
                        case "MovePictureUp":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => MovePictureUp(payload).GetAwaiter().GetResult()));
                        case "MovePictureDown":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => MovePictureDown(payload).GetAwaiter().GetResult()));
                        case "MovePictureLeft":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => MovePictureLeft(payload).GetAwaiter().GetResult()));
                        case "MovePictureRight":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => MovePictureRight(payload).GetAwaiter().GetResult()));
                        case "ShowHelp":
                            try
                            {
                                LogHelper.Info("收到ShowHelp请求");
                                string? helpKey = payload["helpKey"]?.Value<string>() ?? "";
                                string? helpTitle = payload["helpTitle"]?.Value<string>() ?? "";
                                string? helpContent = payload["helpContent"]?.Value<string>() ?? "";

                                LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");
                                
                                try
                                {
                                    LogHelper.Info("开始执行HelpManager.ShowCtrlHelp");
                                    HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                    LogHelper.Info("HelpManager.ShowCtrlHelp执行完成");
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error($"执行帮助失败: {ex.Message}", ex);
                                }
                                
                                LogHelper.Info("ShowHelp请求处理完成，返回null");
                                return null;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"处理帮助请求失败: {ex.Message}", ex);
                                return null;
                            }
                        default:
                            // Unknown actions are answered without being logged.
                            return JToken.FromObject(new { success = false, message = $"未知操作: {action}" });
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"裁图辅助操作失败: {ex.Message}", ex);
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });
            return form;
        }

        /// <summary>
        /// 设置图片高度
        /// </summary>
        private static async Task<object> SetPictureHeight(JObject payload)
        {
            // Sets the cropped picture's height, not the shape frame's, for every selected shape,
            // converting centimetres to points. Example: 5 cm becomes 5 × 72 / 2.54 ≈ 141.7
            // points. Missing, unparsable, zero or negative values are refused before anything
            // changes.
            try
            {
                PowerPoint.Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;
                if (!IsValidPictureSelection(sel))
                    return new { success = false, message = "请先选择一张图片" };

                string heightStr = payload["height"]?.ToString();
                // float.TryParse follows the current culture, so whether a decimal point or comma
                // is accepted depends on system settings.
                if (string.IsNullOrEmpty(heightStr) || !float.TryParse(heightStr, out float heightCm) || heightCm <= 0)
                    return new { success = false, message = "请输入大于0的数值" };

                // GetShapeRange repeats the lookup IsValidPictureSelection already succeeded with
                // on the same selection.
                PowerPoint.ShapeRange shapes = GetShapeRange(sel);
                int shapeCount = shapes.Count;

                float h = CMtoP(heightCm);
                for (int i = 1; i <= shapeCount; i++)
                {
                    shapes[i].PictureFormat.Crop.PictureHeight = h;
                }
                return new { success = true };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"设置图片高度失败: {ex.Message}", ex);
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// 设置图片宽度
        /// </summary>
        private static async Task<object> SetPictureWidth(JObject payload)
        {
            // Same as SetPictureHeight for width: the value in centimetres goes into
            // Crop.PictureWidth of each selected shape.
            try
            {
                PowerPoint.Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;
                if (!IsValidPictureSelection(sel))
                    return new { success = false, message = "请先选择一张图片" };

                string widthStr = payload["width"]?.ToString();
                if (string.IsNullOrEmpty(widthStr) || !float.TryParse(widthStr, out float widthCm) || widthCm <= 0)
                    return new { success = false, message = "请输入大于0的数值" };

                PowerPoint.ShapeRange shapes = GetShapeRange(sel);
                int shapeCount = shapes.Count;

                float w = CMtoP(widthCm);
                for (int i = 1; i <= shapeCount; i++)
                {
                    shapes[i].PictureFormat.Crop.PictureWidth = w;
                }
                return new { success = true };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"设置图片宽度失败: {ex.Message}", ex);
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// 向上移动图片
        /// </summary>
        private static async Task<object> MovePictureUp(JObject payload)
        {
            // Moves the picture up inside its crop frame by lowering PictureOffsetY for each
            // selected shape, while the frame stays in place. The distance is in centimetres and
            // defaults to 1 when missing or unparsable; a negative number moves the other way.
            // Example: 1 cm subtracts about 28.35 points.
            try
            {
                PowerPoint.Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;
                if (!IsValidPictureSelection(sel))
                    return new { success = false, message = "请先选择一张图片" };

                string distanceStr = payload["distance"]?.ToString();
                if (string.IsNullOrEmpty(distanceStr) || !float.TryParse(distanceStr, out float distance))
                    distance = 1;

                PowerPoint.ShapeRange shapes = GetShapeRange(sel);
                int shapeCount = shapes.Count;
                float delta = CMtoP(distance);

                for (int i = 1; i <= shapeCount; i++)
                {
                    shapes[i].PictureFormat.Crop.PictureOffsetY -= delta;
                }
                return new { success = true };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"向上移动图片失败: {ex.Message}", ex);
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// 向下移动图片
        /// </summary>
        private static async Task<object> MovePictureDown(JObject payload)
        {
            // Mirror of MovePictureUp: adds the distance to PictureOffsetY, moving the picture
            // down inside its frame.
            try
            {
                PowerPoint.Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;
                if (!IsValidPictureSelection(sel))
                    return new { success = false, message = "请先选择一张图片" };

                string distanceStr = payload["distance"]?.ToString();
                if (string.IsNullOrEmpty(distanceStr) || !float.TryParse(distanceStr, out float distance))
                    distance = 1;

                PowerPoint.ShapeRange shapes = GetShapeRange(sel);
                int shapeCount = shapes.Count;
                float delta = CMtoP(distance);

                for (int i = 1; i <= shapeCount; i++)
                {
                    shapes[i].PictureFormat.Crop.PictureOffsetY += delta;
                }
                return new { success = true };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"向下移动图片失败: {ex.Message}", ex);
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// 向左移动图片
        /// </summary>
        private static async Task<object> MovePictureLeft(JObject payload)
        {
            // Shifts the picture left inside its frame by subtracting the distance from
            // PictureOffsetX, with the same defaulting and units as the vertical moves.
            try
            {
                PowerPoint.Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;
                if (!IsValidPictureSelection(sel))
                    return new { success = false, message = "请先选择一张图片" };

                string distanceStr = payload["distance"]?.ToString();
                if (string.IsNullOrEmpty(distanceStr) || !float.TryParse(distanceStr, out float distance))
                    distance = 1;

                PowerPoint.ShapeRange shapes = GetShapeRange(sel);
                int shapeCount = shapes.Count;
                float delta = CMtoP(distance);

                for (int i = 1; i <= shapeCount; i++)
                {
                    shapes[i].PictureFormat.Crop.PictureOffsetX -= delta;
                }
                return new { success = true };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"向左移动图片失败: {ex.Message}", ex);
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// 向右移动图片
        /// </summary>
        private static async Task<object> MovePictureRight(JObject payload)
        {
            // Adds the distance to PictureOffsetX, the opposite of MovePictureLeft.
            try
            {
                PowerPoint.Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;
                if (!IsValidPictureSelection(sel))
                    return new { success = false, message = "请先选择一张图片" };

                string distanceStr = payload["distance"]?.ToString();
                if (string.IsNullOrEmpty(distanceStr) || !float.TryParse(distanceStr, out float distance))
                    distance = 1;

                PowerPoint.ShapeRange shapes = GetShapeRange(sel);
                int shapeCount = shapes.Count;
                float delta = CMtoP(distance);

                for (int i = 1; i <= shapeCount; i++)
                {
                    shapes[i].PictureFormat.Crop.PictureOffsetX += delta;
                }
                return new { success = true };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"向右移动图片失败: {ex.Message}", ex);
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Crop-frame height and width in points, recorded by ReadPictureSize or ReadRestore, with
        /// -1 meaning nothing recorded yet. Being static, the values survive between page actions
        /// and are shared by every picture-assist page.
        /// </summary>
        private static float originalHeight = -1;
        private static float originalWidth = -1;
        /// <summary>
        /// Id of the shape whose values are recorded. ReadRestore compares the first selected
        /// shape's Id with it to choose between recording and restoring.
        /// </summary>
        private static int originalId = -1;
        // 保存图片的原始形状尺寸
        private static float originalShapeHeight = -1;
        private static float originalShapeWidth = -1;
        // 保存图片的原始角度
        private static float originalShapeRotation = -1;

        /// <summary>
        /// 读取图片尺寸
        /// </summary>
        private static async Task<object> ReadPictureSize()
        {
            // Records the first selected shape's crop-frame size, outer size, rotation and Id into
            // the static fields, replacing any earlier record, and returns the frame size in
            // centimetres. Example: a frame of 72 by 144 points comes back as height 2.54 and
            // width 5.08.
            try
            {
                PowerPoint.Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;
                if (!IsValidPictureSelection(sel))
                    return new { success = false, message = "请先选择一张图片" };

                PowerPoint.ShapeRange shapes = GetShapeRange(sel);
                if (shapes == null || shapes.Count == 0)
                    return new { success = false, message = "无法获取选中的图片" };

                PowerPoint.Shape shape = shapes[1];
                int id = shape.Id;

                try
                {
                    // 记录图片原始尺寸
                    originalHeight = shape.PictureFormat.Crop.ShapeHeight;
                    originalWidth = shape.PictureFormat.Crop.ShapeWidth;
                    originalId = id;
                    
                    // 记录图片的Shape尺寸
                    originalShapeHeight = shape.Height;
                    originalShapeWidth = shape.Width;
                    originalShapeRotation = shape.Rotation;
                    
                    // 计算图片显示尺寸（用于验证）
                    float displayHeight = PtoCM(originalHeight);
                    float displayWidth = PtoCM(originalWidth);
                    
                    LogHelper.Info($"读取图片原始尺寸: 高度 {displayHeight:F2}cm, 宽度 {displayWidth:F2}cm, Shape高度 {originalShapeHeight:F2}, Shape宽度 {originalShapeWidth:F2}, 旋转角度 {originalShapeRotation:F2}");
                    
                    return new { success = true, height = displayHeight, width = displayWidth };
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"读取图片裁剪信息失败: {ex.Message}", ex);
                    return new { success = false, message = $"读取图片信息失败: {ex.Message}" };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"读取图片尺寸失败: {ex.Message}", ex);
                return new { success = false, message = $"操作失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// 读取还原图片尺寸
        /// </summary>
        private static async Task<object> ReadRestore()
        {
            
            // Records on first use and restores afterwards. When nothing is recorded, or the first
            // selected shape has a different Id, it stores that shape's values as ReadPictureSize
            // does and returns them. When the Id matches, every selected shape gets the recorded
            // picture size, zero offsets, recorded outer size and recorded rotation. Only the
            // first shape's Id is compared, so other shapes receive the first shape's record.
            try
            {
                PowerPoint.Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;
                LogHelper.Info($"开始读取还原，选择类型: {sel.Type}");
                
                if (!IsValidPictureSelection(sel))
                {
                    LogHelper.Warning($"无效的图片选择，选择类型: {sel.Type}");
                    return new { success = false, message = "请先选择一张图片" };
                }

                PowerPoint.ShapeRange shapes = GetShapeRange(sel);
                if (shapes == null || shapes.Count == 0)
                {
                    LogHelper.Warning("获取的形状范围为空");
                    return new { success = false, message = "无法获取选中的图片" };
                }

                PowerPoint.Shape shape = shapes[1];
                int id = shape.Id;
                
                LogHelper.Info($"当前图片ID: {id}, 原始ID: {originalId}");

                // 如果是新图片或者没有保存过原始尺寸，保存当前尺寸并返回
                if (originalId == -1 || id != originalId)
                {
                    try
                    {
                        // 记录图片原始尺寸
                        originalHeight = shape.PictureFormat.Crop.ShapeHeight;
                        originalWidth = shape.PictureFormat.Crop.ShapeWidth;
                        originalId = id;
                        
                        // 记录图片的Shape尺寸
                        originalShapeHeight = shape.Height;
                        originalShapeWidth = shape.Width;
                        originalShapeRotation = shape.Rotation;
                        
                        // 计算图片显示尺寸（用于验证）
                        float displayHeight = PtoCM(originalHeight);
                        float displayWidth = PtoCM(originalWidth);
                        
                        LogHelper.Info($"读取图片原始尺寸: 高度 {displayHeight:F2}cm, 宽度 {displayWidth:F2}cm, Shape高度 {originalShapeHeight:F2}, Shape宽度 {originalShapeWidth:F2}, 旋转角度 {originalShapeRotation:F2}");
                        
                        return new { success = true, height = displayHeight, width = displayWidth };
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"读取图片裁剪信息失败: {ex.Message}", ex);
                        return new { success = false, message = $"读取图片信息失败: {ex.Message}" };
                    }
                }

                // 恢复图片到原始尺寸
                try
                {
                    // 完整的ShapeRange获取方式
                    shapes = GetShapeRange(sel);
                    int count = shapes.Count;
                    
                    for (int i = 1; i <= count; i++)
                    {
                        PowerPoint.Shape currentShape = shapes[i];
                        
                        // 恢复图片裁剪尺寸
                currentShape.PictureFormat.Crop.PictureHeight = originalHeight;
                // The crop picture is set to the recorded frame size, so after a restore the
                // picture fills a frame of that size.
                currentShape.PictureFormat.Crop.PictureWidth = originalWidth;
                
                        // 重置偏移量，确保图片完整显示
                        currentShape.PictureFormat.Crop.PictureOffsetX = 0;
                        // Both offsets return to 0 regardless of their earlier values; offsets are
                        // not part of the record.
                        currentShape.PictureFormat.Crop.PictureOffsetY = 0;
                        
                        // 恢复Shape的原始尺寸（如果之前保存了）
                        if (originalShapeHeight > 0 && originalShapeWidth > 0)
                        {
                            try
                            {
                                // 恢复原始尺寸
                                currentShape.Height = originalShapeHeight;
                                // Height is set before width. A failure here is only logged, and
                                // the rotation is still restored.
                                currentShape.Width = originalShapeWidth;
                                
                                LogHelper.Info($"恢复Shape尺寸: 高度 {originalShapeHeight:F2}, 宽度 {originalShapeWidth:F2}");
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Warning($"恢复Shape尺寸失败: {ex.Message}");
                            }
                        }
                        else
                        {
                            // 如果没有保存原始尺寸，跳过恢复
                            LogHelper.Warning($"Shape原始尺寸无效，跳过恢复: Height={originalShapeHeight}, Width={originalShapeWidth}");
                        }
                        
                        // 恢复图片角度
                        if (originalShapeRotation >= 0)
                        {
                            // Rotation is skipped only while the -1 sentinel remains; a recorded 0
                            // is restored.
                            try
                            {
                                currentShape.Rotation = originalShapeRotation;
                                LogHelper.Info($"恢复Shape旋转角度: {originalShapeRotation:F2}");
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Warning($"恢复Shape旋转角度失败: {ex.Message}");
                            }
                        }
                    }
                    
                    // 计算图片显示尺寸（用于验证）
                    float displayHeight = PtoCM(originalHeight);
                    float displayWidth = PtoCM(originalWidth);
                    
                    LogHelper.Info($"恢复图片到原始尺寸: 高度 {displayHeight:F2}cm, 宽度 {displayWidth:F2}cm, Shape高度 {originalShapeHeight:F2}, Shape宽度 {originalShapeWidth:F2}, 旋转角度 {originalShapeRotation:F2}");
                    
                    // Returns the recorded sizes in centimetres whether or not every shape
                    // accepted them.
                    return new { success = true, height = displayHeight, width = displayWidth };
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"恢复图片尺寸失败: {ex.Message}", ex);
                    return new { success = false, message = $"恢复图片失败: {ex.Message}" };
                }
                }
            catch (Exception ex)
            {
                LogHelper.Error($"读取图片尺寸失败: {ex.Message}", ex);
                return new { success = false, message = $"操作失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// 图片居中显示
        /// </summary>
        private static async Task<object> CenterPicture()
        {
            // Sets the crop offsets of every selected picture from the difference between its
            // frame size and picture size, then reports through InfoBox.
            try
            {
                PowerPoint.Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;
                if (!IsValidPictureSelection(sel))
                    return new { success = false, message = "请先选择一张图片" };

                PowerPoint.ShapeRange shapes = GetShapeRange(sel);
                int sranges = shapes.Count;
                for (int i = 1; i <= sranges; i++)
                {
                    PowerPoint.Shape shape = shapes[i];
                    shape.PictureFormat.Crop.PictureOffsetX = (shape.PictureFormat.Crop.ShapeWidth - shape.PictureFormat.Crop.PictureWidth) / 1024;
                    shape.PictureFormat.Crop.PictureOffsetY = (shape.PictureFormat.Crop.ShapeHeight - shape.PictureFormat.Crop.PictureHeight) / 1024;
                }
                InfoBox.ShowInfo("图片已居中");
                return new { success = true };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"居中图片失败: {ex.Message}", ex);
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// 满图显示
        /// </summary>
        private static async Task<object> FullPicture()
        {
            // Sets every selected picture to exactly its crop frame's width and height, each axis
            // separately from the frame, and leaves the offsets unchanged.
            try
            {
                PowerPoint.Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;
                if (!IsValidPictureSelection(sel))
                    return new { success = false, message = "请先选择一张图片" };

                PowerPoint.ShapeRange shapes = GetShapeRange(sel);
                int sranges = shapes.Count;
                for (int i = 1; i <= sranges; i++)
                {
                    PowerPoint.Shape shape = shapes[i];
                    shape.PictureFormat.Crop.PictureHeight = shape.PictureFormat.Crop.ShapeHeight;
                    shape.PictureFormat.Crop.PictureWidth = shape.PictureFormat.Crop.ShapeWidth;
                }
                InfoBox.ShowInfo("图片已满图显示");
                return new { success = true };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"满图显示失败: {ex.Message}", ex);
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// 按比例缩放
        /// </summary>
        private static async Task<object> ScalePicture(JObject payload)
        {
            // Scales every selected picture to a percentage of its crop-frame size rather than its
            // current picture size, so repeating the same value gives the same result. Example:
            // 150 on a frame of 200 by 100 points sets the picture to 300 by 150. Zero, negative
            // or unparsable values are refused.
            try
            {
                PowerPoint.Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;
                if (!IsValidPictureSelection(sel))
                    return new { success = false, message = "请先选择一张图片" };

                string scaleStr = payload["scale"]?.ToString();
                if (string.IsNullOrEmpty(scaleStr) || !float.TryParse(scaleStr, out float scaleValue) || scaleValue <= 0)
                    return new { success = false, message = "请输入大于0的比例值" };

                PowerPoint.ShapeRange shapes = GetShapeRange(sel);
                int shapeCount = shapes.Count;
                // The page sends a percentage, so 100 means the frame size itself.
                float scale = scaleValue / 100.0f;

                // 基于原始尺寸进行缩放
                for (int i = 1; i <= shapeCount; i++)
                {
                    PowerPoint.Shape shape = shapes[i];
                    
                    // 获取当前图片的原始裁剪尺寸（基准尺寸）
                    float baseHeight = shape.PictureFormat.Crop.ShapeHeight;
                    float baseWidth = shape.PictureFormat.Crop.ShapeWidth;
                    
                    // 基于原始尺寸计算新的裁剪尺寸
                    shape.PictureFormat.Crop.PictureHeight = baseHeight * scale;
                    shape.PictureFormat.Crop.PictureWidth = baseWidth * scale;
                }
                
                InfoBox.ShowInfo($"图片已按 {scaleValue}% 缩放（基于原始尺寸）");
                return new { success = true };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"缩放图片失败: {ex.Message}", ex);
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// 检查是否是有效的图片选择
        /// </summary>
        private static bool IsValidPictureSelection(PowerPoint.Selection sel)
        {
            // Accepts a shapes selection whose first shape passes one of three tests, tried in
            // order: Type msoPicture, a picture fill, or a non-null PictureFormat. Only the first
            // shape is examined. An exception inside the fill or PictureFormat test is logged and
            // counts as that test failing, and any other exception returns false.
            try
            {
                // 检查选择类型
                if (sel.Type != PpSelectionType.ppSelectionShapes)
                {
                    LogHelper.Warning($"选择类型不是形状: {sel.Type}");
                    return false;
                }
                
                // 获取选中的形状
                PowerPoint.ShapeRange shapes;
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out shapes))
                {
                    LogHelper.Warning("形状范围为空");
                    return false;
                }
                
                // 检查第一个形状是否是图片
                PowerPoint.Shape shape = shapes[1];
                if (shape == null)
                {
                    LogHelper.Warning("第一个形状为空");
                    return false;
                }
                
                // 检查是否是图片类型 - 更宽松的检查
                bool isPicture = false;
                
                // 方法1：检查形状类型
                if (shape.Type == MsoShapeType.msoPicture)
                {
                    isPicture = true;
                    LogHelper.Info("通过形状类型检测到图片");
                }
                
                // 方法2：检查是否有图片填充
                if (!isPicture && shape.Fill != null)
                {
                    try
                    {
                        if (shape.Fill.Type == MsoFillType.msoFillPicture)
                        {
                            isPicture = true;
                            LogHelper.Info("通过填充类型检测到图片");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warning($"检查填充类型失败: {ex.Message}");
                    }
                }
                
                // 方法3：检查是否有PictureFormat属性
                if (!isPicture)
                {
                    try
                    {
                        if (shape.PictureFormat != null)
                        {
                            isPicture = true;
                            LogHelper.Info("通过PictureFormat属性检测到图片");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warning($"检查PictureFormat失败: {ex.Message}");
                    }
                }
                
                LogHelper.Info($"图片检测结果: {isPicture}");
                return isPicture;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"检查图片选择时发生错误: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// 获取形状范围
        /// </summary>
        private static PowerPoint.ShapeRange GetShapeRange(PowerPoint.Selection sel)
        {
            // Returns the selection's shape range from PowerPointSelectionGuard.TryGetShapeRange,
            // or null when that call fails.
            PowerPoint.ShapeRange shapes;
            if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out shapes))
            {
                return null;
            }
            return shapes;
        }

        /// <summary>
        /// 磅转厘米
        /// </summary>
        private static float PtoCM(float p)
        {
            // Uses 72 points per inch and 2.54 cm per inch: 72 points gives 2.54 cm, and about
            // 28.35 points gives 1 cm.
            return (float)(p * 2.54 / 72);
        }

        /// <summary>
        /// 厘米转磅
        /// </summary>
        private static float CMtoP(float cm)
        {
            // Inverse of PtoCM: 1 cm gives 72 / 2.54 ≈ 28.35 points, and 2.54 cm gives 72.
            return (float)(cm * 72 / 2.54);
        }

        /// <summary>
        /// 倍数缩放（基于当前图片尺寸按倍数调整）
        /// </summary>
        private static async Task<object> MultiplyScalePicture(JObject payload)
        {
            // Multiplies the height, the width or both of every selected shape, not only pictures,
            // by the given factor, anchored on the first shape's edges. Aspect locking and text
            // autosize are turned off per shape so the two dimensions change independently and
            // text does not resize the shape. A negative factor scales by its absolute value and
            // flips the side of the anchor the shape grows toward.
            try
            {
                PowerPoint.Selection app = PptHandler.Instance.pptApp.ActiveWindow.Selection;
                if (app.Type == PpSelectionType.ppSelectionNone)
                    return new { success = false, message = "请选选中图形" };

                // 取本次待缩放的形状集合
                PowerPoint.ShapeRange image;
                if (!PowerPointSelectionGuard.TryGetShapeRange(app, out image))
                    return new { success = false, message = "无法读取当前图形选区，请重新选择图形后再试" };
                // The count is taken once; the loops below change sizes, not the selection.
                int imagecount = image.Count;

                string multiple = payload["multiple"]?.ToString();

                // 读取两个复选框的状态
                bool scaleHeight = payload.Value<bool>("scaleHeight");
                // Both flags come from the page's checkboxes, and at least one must be set.
                bool scaleWidth = payload.Value<bool>("scaleWidth");

                if (!scaleHeight && !scaleWidth)
                    return new { success = false, message = "请至少勾选一个缩放项目" };

                // 保证倍数不为0
                if (!float.TryParse(multiple, out float multipleF) || multipleF == 0)
                    return new { success = false, message = "请输入有效倍数（非零）" };

                // ------- 高度缩放 -------
                if (scaleHeight)
                {
                    for (int i = 1; i <= imagecount; i++)
                    {
                        PowerPoint.Shape s = image[i];
                        s.LockAspectRatio = MsoTriState.msoFalse;

                        // 关闭文本自适应
                        try
                        {
                            // Shapes without a text frame, or whose TextFrame2 throws, are left as
                            // they are; the catch is empty.
                            if (s.HasTextFrame == MsoTriState.msoTrue)
                                s.TextFrame2.AutoSize = MsoAutoSize.msoAutoSizeNone;
                        }
                        catch { }

                        // Positive factors keep the bottom at the anchor and grow upward; negative
                        // ones put the top at the anchor and grow downward. Example: Top 100,
                        // Height 50 with factor 2 gives Height 100, Top 50; factor -2 gives Height
                        // 100, Top 150. The anchor is read from image[1] on every pass, so later
                        // shapes use the first shape's edge after its own resize.
                        float originBottom = image[1].Top + image[1].Height;
                        if (multipleF > 0)
                        {
                            s.Height = s.Height * multipleF;
                            s.Top = originBottom - s.Height;
                        }
                        else
                        {
                            s.Height = s.Height * (-multipleF);
                            s.Top = originBottom;
                        }
                    }
                }

                // ------- 宽度缩放 -------
                if (scaleWidth)
                {
                    for (int i = 1; i <= imagecount; i++)
                    {
                        PowerPoint.Shape s = image[i];
                        s.LockAspectRatio = MsoTriState.msoFalse;

                        // 关闭文本自适应
                        try
                        {
                            if (s.HasTextFrame == MsoTriState.msoTrue)
                                s.TextFrame2.AutoSize = MsoAutoSize.msoAutoSizeNone;
                        }
                        catch { }

                        // Positive factors keep the left edge at the anchor; negative ones end the
                        // shape at it. Example: Left 100, Width 50 with factor 2 gives Width 100,
                        // Left 100; factor -2 gives Width 100, Left 0. As in the height loop, the
                        // anchor comes from image[1] as it stands on each pass.
                        float originLeft = image[1].Left;
                        if (multipleF > 0)
                        {
                            s.Width = s.Width * multipleF;
                            s.Left = originLeft;
                        }
                        else
                        {
                            s.Width = s.Width * (-multipleF);
                            s.Left = originLeft - s.Width;
                        }
                    }
                }

                return new { success = true };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"倍数缩放失败: {ex.Message}", ex);
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// 打开GIF文件夹
        /// </summary>
        private static async Task<object> OpenGifFolder()
        {
            // Opens the same "<name> 的GIF图" folder the GIF merge and split write to, or reports
            // that it does not exist. The path uses a backslash where those methods use
            // DirectorySeparatorChar, which is the same character on Windows.
            try
            {
                PowerPoint.Application app = PptHandler.Instance.pptApp;
                string name = app.ActivePresentation.Name;
                if (name.Contains(".pptx")) name = name.Replace(".pptx", "");
                if (name.Contains(".ppt")) name = name.Replace(".ppt", "");

                string path = app.ActivePresentation.Path + "\\" + name + " 的GIF图\\";
                
                if (!Directory.Exists(path))
                {
                    return new { success = false, message = "不存在GIF文件夹" };
                }

                System.Diagnostics.Process.Start("Explorer.exe", path);
                return new { success = true, message = "已打开GIF文件夹" };
            }
            catch (Exception ex)
            {
                return new { success = false, message = "打开GIF文件夹失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 删除GIF文件夹
        /// </summary>
        private static async Task<object> DeleteGifFolder()
        {
            // Deletes that folder recursively with everything in it, including GIFs kept from
            // earlier runs; a missing folder is reported as a failure.
            try
            {
                PowerPoint.Application app = PptHandler.Instance.pptApp;
                string name = app.ActivePresentation.Name;
                if (name.Contains(".pptx")) name = name.Replace(".pptx", "");
                if (name.Contains(".ppt")) name = name.Replace(".ppt", "");

                string path = app.ActivePresentation.Path + "\\" + name + " 的GIF图\\";
                
                if (!Directory.Exists(path))
                {
                    return new { success = false, message = "不存在GIF文件夹" };
                }

                Directory.Delete(path, true);
                return new { success = true, message = "删除成功" };
            }
            catch (Exception ex)
            {
                return new { success = false, message = "删除GIF文件夹失败: " + ex.Message };
            }
        }
    }
}
