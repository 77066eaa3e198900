/*
 * Hosts an HTML page in a WebView user control and turns the page's named requests into edits of
 * gradient and solid fills on the shapes selected in the active PowerPoint window.
 * ShowColorAperture registers one handler that switches on the action name and sends each fill
 * operation through PptStaHandler.Instance.InvokeOnSTAAsync. Each operation reads the current
 * selection itself, edits fills through the Office GradientStops collection, and on success stores
 * the page's three option values in application settings. LoadConfig reads those settings back,
 * falling back to built-in defaults, so the page can restore its last choices. Most stop editors
 * first rewrite the stops in ascending position order and then treat index 1 as the lowest
 * position and the last index as the highest.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.Common;
using Miravik.PowerPoint.Common;

namespace Miravik.PowerPoint.Component
{
    using PowerPoint = Microsoft.Office.Interop.PowerPoint;
    using Office = Microsoft.Office.Core;

    // 形状颜色光圈组件，支持纯色与渐变之间的转换
    public class ShapeColorAperture
    {
        public static UserControl ShowColorAperture()
        {
            // WebView2 容器，承载 ColorAperture.html
            string path = Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "ColorAperture.html");
            // The control loads ColorAperture.html from the PPTHtml folder under
            // MiravikInfo.CurrentPath. Every request from the page reaches the single handler
            // registered below.
            var form = new WebViewUserControl(path);
            // The callback gets the action name and payload from the page, and its return value is
            // the page's answer. Each branch therefore returns a JToken, returns null, or throws
            // into the outer catch.
            form.RegisterHandler(async (action, payload, id) => {
                // An exception from any branch lands in the catch at the bottom. This includes the
                // unknown-action throw and failures raised by InvokeOnSTAAsync. The page then gets
                // a success-false reply and the exception does not leave the callback.
                try
                {
                    switch (action)
                    {
                        // Each fill operation is wrapped the same way. The delegate given to
                        // InvokeOnSTAAsync blocks on the operation's task with
                        // GetAwaiter().GetResult(), so all PowerPoint calls happen inside that
                        // delegate. The returned anonymous object becomes a JToken. The Execute
                        // methods contain no await, so their tasks are already complete when
                        // returned.
                        case "ExecuteGradientToSolid":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => ExecuteGradientToSolid(payload).GetAwaiter().GetResult()));
                        case "ExecuteSolidToGradient":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => ExecuteSolidToGradient(payload).GetAwaiter().GetResult()));
                        case "ExecuteApertureSameColor":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => ExecuteApertureSameColor(payload).GetAwaiter().GetResult()));
                        case "ExecuteApertureBlur":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => ExecuteApertureBlur(payload).GetAwaiter().GetResult()));
                        case "ExecuteApertureSharpen":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => ExecuteApertureSharpen(payload).GetAwaiter().GetResult()));
                        case "ExecuteApertureEqual":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => ExecuteApertureEqual(payload).GetAwaiter().GetResult()));
                        case "ExecuteApertureReverse":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => ExecuteApertureReverse(payload).GetAwaiter().GetResult()));
                        case "ExecuteApertureRemove":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => ExecuteApertureRemove(payload).GetAwaiter().GetResult()));
                        // Help runs directly on the thread executing this callback, not through
                        // InvokeOnSTAAsync. A null payload or a missing field becomes an empty
                        // string through the null-conditional reads below.
                        case "ShowHelp":
                            // 处理帮助请求
                            try
                            {
                                LogHelper.Info("收到ShowHelp请求");
                                string helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                                string helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                                string helpContent = payload?["helpContent"]?.Value<string>() ?? "";
                                LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");

                                // 调用HelpManager显示帮助
                                try
                                {
                                    // A failure inside HelpManager is logged and swallowed here.
                                    // The request still ends by returning null below instead of
                                    // reaching the outer catch and producing a failure reply.
                                    LogHelper.Info("开始执行HelpManager.ShowCtrlHelp");
                                    HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                    LogHelper.Info("HelpManager.ShowCtrlHelp执行完成");
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error($"执行帮助失败: {ex.Message}", ex);
                                }

                                LogHelper.Info("ShowHelp请求处理完成，返回null");
                                // Help requests answer the page with null and no success flag,
                                // whether or not the help display worked.
                                return null; // 帮助请求返回null
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"处理帮助请求失败: {ex.Message}", ex);
                                return null;
                            }

                        // Loading touches only application settings and no PowerPoint objects, and
                        // its task is awaited directly on the thread running this callback.
                        case "LoadConfig":
                            // 直接在调用线程上执行
                            return await HandleLoadColorApertureConfig(payload, form);
                        // An unrecognized name throws. The outer catch turns it into a
                        // success-false reply whose message contains the action name.
                        default:
                            // 未知操作
                            throw new Exception($"未知操作: {action}");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"执行 {action} 时发生异常: {ex.Message}", ex);
                    // This reply has the same success and message shape as the operations' own
                    // failure results, so the page can read both alike.
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });
            // The control is returned with its handler already attached, so requests arriving from
            // the page after this point are routed through the switch above.
            return form;
        }

        // 渐变转纯色：为每个渐变光圈生成一个对应颜色的纯色形状
        public static async System.Threading.Tasks.Task<object> ExecuteGradientToSolid(JObject payload)
        {
            try
            {
                PowerPoint.Application ppApp = PptHandler.Instance.pptApp;
                // The checks short-circuit, so sr is indexed only after the range was read.
                // Exactly one shape with a gradient fill is required. Two shapes, a solid fill, or
                // an unreadable selection all show a warning and return failure without touching
                // the slide.
                if (!PowerPointSelectionGuard.TryGetShapeRange(ppApp.ActiveWindow.Selection, out PowerPoint.ShapeRange sr) || sr.Count is not 1 || sr[1].Fill.Type is not Office.MsoFillType.msoFillGradient)
                {
                    InfoBox.ShowWarning("请先选中一个带渐变填充的矢量形状");
                    return new { success = false, message = "请先选中一个带渐变填充的矢量形状" };
                }

                PowerPoint.Shape shape = sr[1];
                List<int> colors = new List<int>();
                foreach (Office.GradientStop gs in shape.Fill.GradientStops)
                {
                    colors.Add(gs.Color.RGB);
                }

                // One 100 by 50 rectangle per stop is added to the slide shown in the active
                // window, stacked at left 820 with top 50 * (i - 1); three stops give tops 0, 50
                // and 100. Stops are taken in collection index order, not sorted by position. The
                // source shape is not modified.
                for (int i = 1; i <= shape.Fill.GradientStops.Count; i++)
                {
                    Office.GradientStop gs = shape.Fill.GradientStops[i];
                    PowerPoint.Shape newShape = ((PowerPoint.Slide)ppApp.ActiveWindow.View.Slide).Shapes.AddShape(Office.MsoAutoShapeType.msoShapeRectangle, 820, 50 * (i - 1), 100, 50);
                    // Each rectangle copies its stop's color and transparency as a solid fill and
                    // hides its outline, so only the fill shows.
                    newShape.Fill.ForeColor.RGB = gs.Color.RGB;
                    newShape.Fill.Transparency = gs.Transparency;
                    newShape.Line.Visible = Office.MsoTriState.msoFalse;
                }

                // 保存配置
                SaveColorApertureConfig(payload);

                // The settings were saved just before this, on the success path only. A failed
                // save is logged inside SaveColorApertureConfig and does not change this reply.
                InfoBox.ShowInfo($"成功将渐变转换为 {shape.Fill.GradientStops.Count} 个纯色形状");
                return new { success = true, message = $"成功将渐变转换为 {shape.Fill.GradientStops.Count} 个纯色形状" };
            }
            catch (Exception ex)
            {
                // If an interop call fails part-way, the rectangles already added stay on the
                // slide. The error is logged, shown in a dialog, and returned to the page.
                LogHelper.Error("执行渐变转纯色时发生异常", ex);
                InfoBox.ShowError($"渐变转纯色失败: {ex.Message}");
                return new { success = false, message = ex.Message };
            }
        }

        // 纯色转渐变：以所选纯色形状作为光圈来源，生成一个带渐变的新形状
        private static async System.Threading.Tasks.Task<object> ExecuteSolidToGradient(JObject payload)
        {
            try
            {
                PowerPoint.Application ppApp = PptHandler.Instance.pptApp;
                PowerPoint.Selection sel = ppApp.ActiveWindow.Selection;
                // Only an empty selection is refused here. Other selection types pass on, and
                // TryGetShapeRange accepts or refuses them.
                if (sel.Type is PowerPoint.PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowWarning("请选择至少两个纯色矢量形状");
                    return new { success = false, message = "请选择至少两个纯色矢量形状" };
                }

                PowerPoint.Slide slide = (PowerPoint.Slide)ppApp.ActiveWindow.View.Slide;
                // An unreadable range returns failure without any dialog, unlike the
                // empty-selection case above.
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PowerPoint.ShapeRange sr))
                {
                    return new { success = false, message = "无法读取当前图形选区，请重新选择图形后再试" };
                }

                int count = sr.Count;
                // A single selected shape is accepted only when it is a group, and its items then
                // supply the colors. count is replaced by the item count, so both the insert loop
                // and the success message use the number of items.
                if (count == 1)
                {
                    if (sr[1].Type is not Office.MsoShapeType.msoGroup)
                    {
                        InfoBox.ShowWarning("请选中两个纯色矢量形状");
                        return new { success = false, message = "请选中两个纯色矢量形状" };
                    }

                    count = sr[1].GroupItems.Count;
                    // The new rectangle sits at left 720, top 0, and is 100 by 100. Its fill
                    // starts from OneColorGradient. The first and last stops this creates only
                    // bracket the inserts below and are deleted afterwards.
                    PowerPoint.Shape shape = slide.Shapes.AddShape(Office.MsoAutoShapeType.msoShapeRectangle, 720, 0, 100, 100);
                    shape.Line.Visible = Office.MsoTriState.msoFalse;
                    shape.Fill.OneColorGradient(Office.MsoGradientStyle.msoGradientHorizontal, 1, 1f);
                    // Stop j, from 2 to count + 1, is inserted at index j, between the leading and
                    // trailing original stops, at position (j - 2) / (count - 1). Three sources
                    // give positions 0, 0.5 and 1. Each new stop takes the source's ForeColor and
                    // Transparency, with brightness 0.
                    for (int j = 2; j <= count + 1; j++)
                    {
                        PowerPoint.Shape grpShape = sr[1].GroupItems[j - 1];
                        shape.Fill.GradientStops.Insert2(grpShape.Fill.ForeColor.RGB, (j - 2f) / (float)(count - 1), grpShape.Fill.Transparency, j, 0f);
                    }
                    // After the inserts the trailing original stop sits at index count + 2.
                    // Delete(1) shifts it to count + 1, which is the index deleted next. Swapping
                    // these two calls would remove the last inserted stop instead.
                    shape.Fill.GradientStops.Delete(1); // 移除原有的首个停止点
                    shape.Fill.GradientStops.Delete(count + 1); // 移除原有的末尾停止点
                }
                else
                {
                    // With two or more shapes, each selected shape in range order becomes one
                    // stop. Fill types are not checked here, so ForeColor is read whatever kind of
                    // fill the shape has.
                    PowerPoint.Shape shape = slide.Shapes.AddShape(Office.MsoAutoShapeType.msoShapeRectangle, 720, 0, 100, 100);
                    shape.Line.Visible = Office.MsoTriState.msoFalse;
                    shape.Fill.OneColorGradient(Office.MsoGradientStyle.msoGradientHorizontal, 1, 1f);
                    for (int j = 2; j <= count + 1; j++)
                    {
                        PowerPoint.Shape selShape = sr[j - 1];
                        shape.Fill.GradientStops.Insert2(selShape.Fill.ForeColor.RGB, (j - 2f) / (float)(count - 1), selShape.Fill.Transparency, j, 0f);
                    }
                    shape.Fill.GradientStops.Delete(1); // 移除原有的首个停止点
                    shape.Fill.GradientStops.Delete(count + 1); // 移除原有的末尾停止点
                }

                // 保存配置
                SaveColorApertureConfig(payload);

                // The count reported is the number of stops created, which is the number of group
                // items when a single group was selected.
                InfoBox.ShowInfo($"成功将 {count} 个纯色形状转换为渐变");
                return new { success = true, message = $"成功将 {count} 个纯色形状转换为渐变" };
            }
            catch (Exception ex)
            {
                LogHelper.Error("执行纯色转渐变时发生异常", ex);
                InfoBox.ShowError($"纯色转渐变失败: {ex.Message}");
                return new { success = false, message = ex.Message };
            }
        }

        // 光圈同色：将渐变形状内所有光圈颜色改为首个光圈颜色，保留各自透明度
        private static async System.Threading.Tasks.Task<object> ExecuteApertureSameColor(JObject payload)
        {
            try
            {
                PowerPoint.Application ppApp = PptHandler.Instance.pptApp;
                PowerPoint.Selection sel = ppApp.ActiveWindow.Selection;
                if (sel.Type is PowerPoint.PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowWarning("请选择一个纯色或渐变形状");
                    return new { success = false, message = "请选择一个纯色或渐变形状" };
                }

                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PowerPoint.ShapeRange sr))
                {
                    return new { success = false, message = "无法读取当前图形选区，请重新选择图形后再试" };
                }

                int count = sr.Count;
                // Each top-level selected shape is processed, and groups are opened one level
                // deep. The success count counts top-level entries, so a group of five shapes
                // counts once.
                for (int i = 1; i <= count; i++)
                {
                    PowerPoint.Shape shape = sr[i];
                    if (shape.Type is Office.MsoShapeType.msoGroup)
                    {
                        int count2 = shape.GroupItems.Count;
                        for (int j = 1; j <= count2; j++)
                        {
                            PowerPoint.Shape subShape = shape.GroupItems[j];
                            if (subShape.Fill.Type is Office.MsoFillType.msoFillGradient)
                            {
                                // Stops 2 through n take stop 1's color. Stop 1 is the first by
                                // index, not necessarily the lowest position, because this
                                // operation does not sort the stops.
                                for (int k = 2; k <= subShape.Fill.GradientStops.Count; k++)
                                {
                                    // Each stop's transparency is read before its color is written
                                    // and set again afterwards, so the stop ends with the
                                    // transparency it had before.
                                    float trans = subShape.Fill.GradientStops[k].Transparency;
                                    subShape.Fill.GradientStops[k].Color.RGB = subShape.Fill.GradientStops[1].Color.RGB;
                                    subShape.Fill.GradientStops[k].Transparency = trans;
                                }
                            }
                            else if (subShape.Fill.Type is Office.MsoFillType.msoFillSolid)
                            {
                                // A solid fill is rebuilt as a two-stop gradient carrying the
                                // solid's color and transparency on both stops. It looks the same
                                // but now has stops that other operations can edit.
                                int color = subShape.Fill.ForeColor.RGB;
                                float trans = subShape.Fill.Transparency;
                                subShape.Fill.OneColorGradient(Office.MsoGradientStyle.msoGradientHorizontal, 1, 1f);
                                subShape.Fill.GradientStops[1].Color.RGB = color;
                                subShape.Fill.GradientStops[1].Transparency = trans;
                                subShape.Fill.GradientStops[2].Color.RGB = color;
                                subShape.Fill.GradientStops[2].Transparency = trans;
                            }
                        }
                    }
                    else if (shape.Fill.Type is Office.MsoFillType.msoFillGradient)
                    {
                        // The same steps as for group items, applied to an ungrouped gradient
                        // shape.
                        for (int j = 2; j <= shape.Fill.GradientStops.Count; j++)
                        {
                            float trans = shape.Fill.GradientStops[j].Transparency;
                            shape.Fill.GradientStops[j].Color.RGB = shape.Fill.GradientStops[1].Color.RGB;
                            shape.Fill.GradientStops[j].Transparency = trans;
                        }
                    }
                    else if (shape.Fill.Type is Office.MsoFillType.msoFillSolid)
                    {
                        // The same solid-to-two-stop rebuild as for group items, applied to an
                        // ungrouped shape.
                        int color = shape.Fill.ForeColor.RGB;
                        float trans = shape.Fill.Transparency;
                        shape.Fill.OneColorGradient(Office.MsoGradientStyle.msoGradientHorizontal, 1, 1f);
                        shape.Fill.GradientStops[1].Color.RGB = color;
                        shape.Fill.GradientStops[1].Transparency = trans;
                        shape.Fill.GradientStops[2].Color.RGB = color;
                        shape.Fill.GradientStops[2].Transparency = trans;
                    }
                }

                // 保存配置
                SaveColorApertureConfig(payload);

                InfoBox.ShowInfo($"成功处理 {count} 个形状的光圈同色");
                return new { success = true, message = $"成功处理 {count} 个形状的光圈同色" };
            }
            catch (Exception ex)
            {
                LogHelper.Error("执行光圈同色时发生异常", ex);
                InfoBox.ShowError($"光圈同色失败: {ex.Message}");
                return new { success = false, message = ex.Message };
            }
        }

        // 光圈等分：将光圈位置在首尾之间均匀分布
        private static async System.Threading.Tasks.Task<object> ExecuteApertureEqual(JObject payload)
        {
            try
            {
                PowerPoint.Application ppApp = PptHandler.Instance.pptApp;
                PowerPoint.Selection sel = ppApp.ActiveWindow.Selection;
                if (sel.Type is PowerPoint.PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowWarning("请选择一个渐变形状");
                    return new { success = false, message = "请选择一个渐变形状" };
                }

                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PowerPoint.ShapeRange sr))
                {
                    return new { success = false, message = "无法读取当前图形选区，请重新选择图形后再试" };
                }

                int count = sr.Count;
                for (int i = 1; i <= count; i++)
                {
                    PowerPoint.Shape shape = sr[i];
                    // Only gradient fills are changed, whether on an ungrouped shape or on a
                    // group's items. Solid and other fills are skipped without notice, yet the
                    // success count still includes every top-level entry.
                    if (shape.Type is Office.MsoShapeType.msoGroup)
                    {
                        int count2 = shape.GroupItems.Count;
                        for (int j = 1; j <= count2; j++)
                        {
                            PowerPoint.Shape subShape = shape.GroupItems[j];
                            if (subShape.Fill.Type is Office.MsoFillType.msoFillGradient)
                            {
                                ProcessGradientEqual(subShape);
                            }
                        }
                    }
                    else if (shape.Fill.Type is Office.MsoFillType.msoFillGradient)
                    {
                        ProcessGradientEqual(shape);
                    }
                }

                // 保存配置
                SaveColorApertureConfig(payload);

                InfoBox.ShowInfo($"成功处理 {count} 个形状的光圈等分");
                return new { success = true, message = $"成功处理 {count} 个形状的光圈等分" };
            }
            catch (Exception ex)
            {
                LogHelper.Error("执行光圈等分时发生异常", ex);
                InfoBox.ShowError($"光圈等分失败: {ex.Message}");
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Sorts a shape's stops by position, then spreads the interior stops evenly between the
        /// first and last. The end positions are kept, except for two-stop fills.
        /// </summary>
        private static void ProcessGradientEqual(PowerPoint.Shape shape)
        {
            int stopCount = shape.Fill.GradientStops.Count;
            // Row layout shared with the other stop editors: column 0 is the original index, 1
            // position, 2 RGB, 3 transparency, 4 brightness. A 24-bit RGB value fits exactly in a
            // float, which holds integers up to 2^24 exactly, so the later int cast gives back the
            // same color.
            float[,] stopData = new float[stopCount, 5];
            float[,] orderedData = new float[stopCount, 5];
            List<float> stopPositions = new List<float>();
            for (int idx = 1; idx <= stopCount; idx++)
            {
                Office.GradientStop stop = shape.Fill.GradientStops[idx];
                stopData[idx - 1, 0] = idx;
                stopData[idx - 1, 1] = stop.Position;
                stopData[idx - 1, 2] = stop.Color.RGB;
                stopData[idx - 1, 3] = stop.Transparency;
                stopData[idx - 1, 4] = stop.Color.Brightness;
                stopPositions.Add(stop.Position);
            }
            // Only the positions are sorted, and rows are then found by exact float equality. This
            // maps each sorted slot to its stop as long as positions are distinct. When two stops
            // share a position, both slots receive the first matching stop's data.
            stopPositions.Sort();
            for (int row = 0; row < stopPositions.Count; row++)
            {
                // stopData.Length / 5 is the row count, because Length counts every element of the
                // two-dimensional array.
                for (int src = 0; src < stopData.Length / 5; src++)
                {
                    if (stopData[src, 1] != stopPositions[row])
                    {
                        continue;
                    }
                    for (int c = 0; c < 5; c++)
                    {
                        orderedData[row, c] = stopData[src, c];
                    }
                    break;
                }
            }
            // Writing back in sorted order leaves index 1 at the lowest position and index
            // stopCount at the highest. The spacing step below depends on this.
            for (int row = 0; row < orderedData.Length / 5; row++)
            {
                Office.GradientStop target = shape.Fill.GradientStops[row + 1];
                target.Position = orderedData[row, 1];
                target.Color.RGB = (int)orderedData[row, 2];
                target.Transparency = orderedData[row, 3];
                target.Color.Brightness = orderedData[row, 4];
            }
            float start = shape.Fill.GradientStops[1].Position;
            // Example: sorted positions 0.1, 0.4, 0.7 and 0.9 give step (0.9 - 0.1) / 3, about
            // 0.267. Stops 2 and 3 move to about 0.367 and 0.633, while 0.1 and 0.9 stay.
            float step = (shape.Fill.GradientStops[stopCount].Position - start) / (stopCount - 1f);
            if (stopCount > 2)
            {
                for (int idx = 2; idx < stopCount; idx++)
                {
                    shape.Fill.GradientStops[idx].Position = start + step * (idx - 1);
                }
                return;
            }
            // With two stops there is nothing between them, so the two ends are pushed out to 0
            // and 1 instead.
            shape.Fill.GradientStops[1].Position = 0f;
            shape.Fill.GradientStops[stopCount].Position = 1f;
        }

        // 光圈虚化：以首个光圈颜色过渡到完全透明
        private static async System.Threading.Tasks.Task<object> ExecuteApertureBlur(JObject payload)
        {
            try
            {
                PowerPoint.Application ppApp = PptHandler.Instance.pptApp;
                PowerPoint.Selection sel = ppApp.ActiveWindow.Selection;
                if (sel.Type is PowerPoint.PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowWarning("请选择一个纯色或者渐变形状");
                    return new { success = false, message = "请选择一个纯色或者渐变形状" };
                }

                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PowerPoint.ShapeRange sr))
                {
                    return new { success = false, message = "无法读取当前图形选区，请重新选择图形后再试" };
                }

                int count = sr.Count;
                // Unlike the equal and reverse operations, every shape or group item is handed on.
                // ProcessShapeBlur itself leaves alone fills that are neither solid nor gradient.
                for (int i = 1; i <= count; i++)
                {
                    PowerPoint.Shape shape = sr[i];
                    if (shape.Type is Office.MsoShapeType.msoGroup)
                    {
                        int count2 = shape.GroupItems.Count;
                        for (int j = 1; j <= count2; j++)
                        {
                            ProcessShapeBlur(shape.GroupItems[j]);
                        }
                    }
                    else
                    {
                        ProcessShapeBlur(shape);
                    }
                }

                // 保存配置
                SaveColorApertureConfig(payload);

                InfoBox.ShowInfo($"成功处理 {count} 个形状的光圈虚化");
                return new { success = true, message = $"成功处理 {count} 个形状的光圈虚化" };
            }
            catch (Exception ex)
            {
                LogHelper.Error("执行光圈虚化时发生异常", ex);
                InfoBox.ShowError($"光圈虚化失败: {ex.Message}");
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Makes a fill fade from its first color to full transparency. A solid fill becomes a
        /// two-stop gradient whose second stop has the same color at transparency 1.
        /// </summary>
        private static void ProcessShapeBlur(PowerPoint.Shape shape)
        {
            if (shape.Fill.Type is Office.MsoFillType.msoFillSolid)
            {
                int color = shape.Fill.ForeColor.RGB;
                float trans = shape.Fill.Transparency;
                shape.Fill.OneColorGradient(Office.MsoGradientStyle.msoGradientHorizontal, 1, 1f);
                shape.Fill.GradientStops[1].Color.RGB = color;
                shape.Fill.GradientStops[1].Transparency = trans;
                shape.Fill.GradientStops[2].Color.RGB = color;
                shape.Fill.GradientStops[2].Transparency = 1f;
            }
            else if (shape.Fill.Type is Office.MsoFillType.msoFillGradient)
            {
                // Two-stop gradients are changed in place. Fills with three or more stops go
                // through the sorting path, which also removes the inner stops.
                int gcnt = shape.Fill.GradientStops.Count;
                if (gcnt > 2)
                {
                    ProcessComplexGradientBlur(shape, gcnt);
                }
                else
                {
                    // Stop 2 takes stop 1's color with full transparency. Positions are not
                    // touched, and index order decides which stop is first.
                    shape.Fill.GradientStops[2].Color.RGB = shape.Fill.GradientStops[1].Color.RGB;
                    shape.Fill.GradientStops[2].Transparency = 1f;
                }
            }
        }

        /// <summary>
        /// Sorts the stops by position, then reduces them to two. The lowest-position stop stays as
        /// it was, and a fully transparent stop in the same color sits at position 1.
        /// </summary>
        private static void ProcessComplexGradientBlur(PowerPoint.Shape shape, int gcnt)
        {
            float[,] values = new float[gcnt, 5];
            float[,] sorted = new float[gcnt, 5];
            List<float> positions = new List<float>();
            for (int i = 1; i <= gcnt; i++)
            {
                values[i - 1, 0] = i;
                values[i - 1, 1] = shape.Fill.GradientStops[i].Position;
                values[i - 1, 2] = shape.Fill.GradientStops[i].Color.RGB;
                values[i - 1, 3] = shape.Fill.GradientStops[i].Transparency;
                values[i - 1, 4] = shape.Fill.GradientStops[i].Color.Brightness;
                positions.Add(shape.Fill.GradientStops[i].Position);
            }
            positions.Sort();
            for (int m = 0; m < positions.Count; m++)
            {
                for (int n = 0; n < values.Length / 5; n++)
                {
                    if (values[n, 1] == positions[m])
                    {
                        sorted[m, 0] = values[n, 0];
                        sorted[m, 1] = values[n, 1];
                        sorted[m, 2] = values[n, 2];
                        sorted[m, 3] = values[n, 3];
                        sorted[m, 4] = values[n, 4];
                        break;
                    }
                }
            }
            for (int i2 = 0; i2 < sorted.Length / 5; i2++)
            {
                shape.Fill.GradientStops[i2 + 1].Position = sorted[i2, 1];
                shape.Fill.GradientStops[i2 + 1].Color.RGB = (int)sorted[i2, 2];
                shape.Fill.GradientStops[i2 + 1].Transparency = sorted[i2, 3];
                shape.Fill.GradientStops[i2 + 1].Color.Brightness = sorted[i2, 4];
            }
            // After sorting, the last index holds the highest position. It is overwritten with
            // stop 1's color at position 1 and transparency 1.
            shape.Fill.GradientStops[gcnt].Color.RGB = shape.Fill.GradientStops[1].Color.RGB;
            shape.Fill.GradientStops[gcnt].Position = 1f;
            shape.Fill.GradientStops[gcnt].Transparency = 1f;
            // Inner stops are deleted from gcnt - 1 down to 2. Going downward keeps each remaining
            // target index valid, whereas deleting upward would shift later stops into the freed
            // slots. For gcnt = 4 this deletes index 3, then index 2.
            for (int j = gcnt - 1; j >= 2; j--)
            {
                shape.Fill.GradientStops.Delete(j);
            }
        }

        // 光圈锐化：在相邻光圈之间插入同色光圈，形成硬边过渡
        private static async System.Threading.Tasks.Task<object> ExecuteApertureSharpen(JObject payload)
        {
            try
            {
                PowerPoint.Application ppApp = PptHandler.Instance.pptApp;
                PowerPoint.Selection sel = ppApp.ActiveWindow.Selection;
                if (sel.Type is PowerPoint.PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowWarning("请选择一个纯色或者渐变形状");
                    return new { success = false, message = "请选择一个纯色或者渐变形状" };
                }

                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PowerPoint.ShapeRange sr))
                {
                    return new { success = false, message = "无法读取当前图形选区，请重新选择图形后再试" };
                }

                int count = sr.Count;
                // As with blur, every shape or group item is handed on, and ProcessShapeSharpen
                // picks the case by fill type.
                for (int i = 1; i <= count; i++)
                {
                    PowerPoint.Shape shape = sr[i];
                    if (shape.Type is Office.MsoShapeType.msoGroup)
                    {
                        int count2 = shape.GroupItems.Count;
                        for (int j = 1; j <= count2; j++)
                        {
                            ProcessShapeSharpen(shape.GroupItems[j]);
                        }
                    }
                    else
                    {
                        ProcessShapeSharpen(shape);
                    }
                }

                // 保存配置
                SaveColorApertureConfig(payload);

                InfoBox.ShowInfo($"成功处理 {count} 个形状的光圈锐化");
                return new { success = true, message = $"成功处理 {count} 个形状的光圈锐化" };
            }
            catch (Exception ex)
            {
                LogHelper.Error("执行光圈锐化时发生异常", ex);
                InfoBox.ShowError($"光圈锐化失败: {ex.Message}");
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Solid fills become two stops of the same color and transparency, both at position 0.5,
        /// so the fill still looks solid. Gradients with any number of stops go to the sorting
        /// path.
        /// </summary>
        private static void ProcessShapeSharpen(PowerPoint.Shape shape)
        {
            if (shape.Fill.Type is Office.MsoFillType.msoFillSolid)
            {
                int color = shape.Fill.ForeColor.RGB;
                float trans = shape.Fill.Transparency;
                shape.Fill.OneColorGradient(Office.MsoGradientStyle.msoGradientHorizontal, 1, 1f);
                shape.Fill.GradientStops[1].Color.RGB = color;
                shape.Fill.GradientStops[1].Transparency = trans;
                shape.Fill.GradientStops[1].Position = 0.5f;
                shape.Fill.GradientStops[2].Color.RGB = color;
                shape.Fill.GradientStops[2].Transparency = trans;
                shape.Fill.GradientStops[2].Position = 0.5f;
            }
            else if (shape.Fill.Type is Office.MsoFillType.msoFillGradient)
            {
                int gcnt = shape.Fill.GradientStops.Count;
                ProcessComplexGradientSharpen(shape, gcnt);
            }
        }

        /// <summary>
        /// Turns each smooth transition between neighbouring stops into a hard edge. At the
        /// midpoint of each adjacent pair it adds one stop in the left stop's color and one in the
        /// right stop's color.
        /// </summary>
        private static void ProcessComplexGradientSharpen(PowerPoint.Shape shape, int gcnt)
        {
            float[,] values = new float[gcnt, 5];
            float[,] sorted = new float[gcnt, 5];
            List<float> positions = new List<float>();
            for (int i = 1; i <= gcnt; i++)
            {
                values[i - 1, 0] = i;
                values[i - 1, 1] = shape.Fill.GradientStops[i].Position;
                values[i - 1, 2] = shape.Fill.GradientStops[i].Color.RGB;
                values[i - 1, 3] = shape.Fill.GradientStops[i].Transparency;
                values[i - 1, 4] = shape.Fill.GradientStops[i].Color.Brightness;
                positions.Add(shape.Fill.GradientStops[i].Position);
            }
            positions.Sort();
            for (int gcolor = 0; gcolor < positions.Count; gcolor++)
            {
                for (int j = 0; j < values.Length / 5; j++)
                {
                    if (values[j, 1] == positions[gcolor])
                    {
                        sorted[gcolor, 0] = values[j, 0];
                        sorted[gcolor, 1] = values[j, 1];
                        sorted[gcolor, 2] = values[j, 2];
                        sorted[gcolor, 3] = values[j, 3];
                        sorted[gcolor, 4] = values[j, 4];
                        break;
                    }
                }
            }
            for (int i = 0; i < sorted.Length / 5; i++)
            {
                shape.Fill.GradientStops[i + 1].Position = sorted[i, 1];
                shape.Fill.GradientStops[i + 1].Color.RGB = (int)sorted[i, 2];
                shape.Fill.GradientStops[i + 1].Transparency = sorted[i, 3];
                shape.Fill.GradientStops[i + 1].Color.Brightness = sorted[i, 4];
            }
            // Two new stops for each of the gcnt - 1 adjacent pairs gives 2 * gcnt - 2 stops;
            // three original stops give four.
            int insertCount = (gcnt - 2) * 2 + 2;
            // Columns are 0 position, 1 RGB, 2 transparency, 3 brightness. All values are gathered
            // before any insert, because inserting renumbers the stops that these reads index.
            float[,] gcValues = new float[insertCount, 4];
            // Row 0 holds the first pair's midpoint in stop 1's color. The last row holds the
            // final pair's midpoint in stop gcnt's color.
            gcValues[0, 0] = (shape.Fill.GradientStops[2].Position + shape.Fill.GradientStops[1].Position) / 2f;
            gcValues[0, 1] = shape.Fill.GradientStops[1].Color.RGB;
            gcValues[0, 2] = shape.Fill.GradientStops[1].Transparency;
            gcValues[0, 3] = shape.Fill.GradientStops[1].Color.Brightness;
            gcValues[insertCount - 1, 0] = (shape.Fill.GradientStops[gcnt].Position + shape.Fill.GradientStops[gcnt - 1].Position) / 2f;
            gcValues[insertCount - 1, 1] = shape.Fill.GradientStops[gcnt].Color.RGB;
            gcValues[insertCount - 1, 2] = shape.Fill.GradientStops[gcnt].Transparency;
            gcValues[insertCount - 1, 3] = shape.Fill.GradientStops[gcnt].Color.Brightness;
            if (insertCount > 2)
            {
                // For each inner stop j, row 2j - 3 puts j's color at its midpoint with j - 1, and
                // row 2j - 2 puts it at its midpoint with j + 1. Trace with positions 0, 0.5, 1
                // and colors A, B, C: the rows are 0.25 A, 0.25 B, 0.75 B, 0.75 C, so the color
                // switches abruptly at 0.25 and 0.75.
                for (int j = 2; j < gcnt; j++)
                {
                    gcValues[j * 2 - 3, 0] = (shape.Fill.GradientStops[j].Position + shape.Fill.GradientStops[j - 1].Position) / 2f;
                    gcValues[j * 2 - 3, 1] = shape.Fill.GradientStops[j].Color.RGB;
                    gcValues[j * 2 - 3, 2] = shape.Fill.GradientStops[j].Transparency;
                    gcValues[j * 2 - 3, 3] = shape.Fill.GradientStops[j].Color.Brightness;
                    gcValues[(j - 1) * 2, 0] = (shape.Fill.GradientStops[j + 1].Position + shape.Fill.GradientStops[j].Position) / 2f;
                    gcValues[(j - 1) * 2, 1] = shape.Fill.GradientStops[j].Color.RGB;
                    gcValues[(j - 1) * 2, 2] = shape.Fill.GradientStops[j].Transparency;
                    gcValues[(j - 1) * 2, 3] = shape.Fill.GradientStops[j].Color.Brightness;
                }
            }
            for (int j = 0; j < insertCount; j++)
            {
                // Each insert passes index -1 with the gathered position. The original gcnt stops
                // are not removed, so the fill ends with gcnt + insertCount stops, seven when
                // there were three.
                shape.Fill.GradientStops.Insert2((int)gcValues[j, 1], gcValues[j, 0], gcValues[j, 2], -1, gcValues[j, 3]);
            }
        }

        // 光圈逆序：反转光圈顺序
        private static async System.Threading.Tasks.Task<object> ExecuteApertureReverse(JObject payload)
        {
            try
            {
                PowerPoint.Application ppApp = PptHandler.Instance.pptApp;
                PowerPoint.Selection sel = ppApp.ActiveWindow.Selection;
                if (sel.Type is PowerPoint.PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowWarning("请选择一个渐变形状");
                    return new { success = false, message = "请选择一个渐变形状" };
                }

                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PowerPoint.ShapeRange sr))
                {
                    return new { success = false, message = "无法读取当前图形选区，请重新选择图形后再试" };
                }

                int count = sr.Count;
                for (int i = 1; i <= count; i++)
                {
                    PowerPoint.Shape shape = sr[i];
                    // Only gradient fills are reversed, whether ungrouped or as items of a group
                    // one level deep. Other fills are skipped, but they still count in the success
                    // message.
                    if (shape.Type is Office.MsoShapeType.msoGroup)
                    {
                        int count2 = shape.GroupItems.Count;
                        for (int j = 1; j <= count2; j++)
                        {
                            PowerPoint.Shape subShape = shape.GroupItems[j];
                            if (subShape.Fill.Type is Office.MsoFillType.msoFillGradient)
                            {
                                ProcessGradientReverse(subShape);
                            }
                        }
                    }
                    else if (shape.Fill.Type is Office.MsoFillType.msoFillGradient)
                    {
                        ProcessGradientReverse(shape);
                    }
                }

                // 保存配置
                SaveColorApertureConfig(payload);

                InfoBox.ShowInfo($"成功处理 {count} 个形状的光圈逆序");
                return new { success = true, message = $"成功处理 {count} 个形状的光圈逆序" };
            }
            catch (Exception ex)
            {
                LogHelper.Error("执行光圈逆序时发生异常", ex);
                InfoBox.ShowError($"光圈逆序失败: {ex.Message}");
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Sorts stops by position, then reverses which stop holds which position: stop i takes the
        /// position that stop gcnt + 1 - i had. Colors therefore run in reverse order over the same
        /// set of positions. For positions 0, 0.2, 1 with colors A, B, C the result is C at 0, B at
        /// 0.2 and A at 1, so uneven gaps are not mirrored.
        /// </summary>
        private static void ProcessGradientReverse(PowerPoint.Shape shape)
        {
            int gcnt = shape.Fill.GradientStops.Count;
            float[,] values = new float[gcnt, 5];
            float[,] sorted = new float[gcnt, 5];
            List<float> positions = new List<float>();
            for (int i = 1; i <= gcnt; i++)
            {
                values[i - 1, 0] = i;
                values[i - 1, 1] = shape.Fill.GradientStops[i].Position;
                values[i - 1, 2] = shape.Fill.GradientStops[i].Color.RGB;
                values[i - 1, 3] = shape.Fill.GradientStops[i].Transparency;
                values[i - 1, 4] = shape.Fill.GradientStops[i].Color.Brightness;
                positions.Add(shape.Fill.GradientStops[i].Position);
            }
            positions.Sort();
            for (int n = 0; n < positions.Count; n++)
            {
                for (int i2 = 0; i2 < values.Length / 5; i2++)
                {
                    if (values[i2, 1] == positions[n])
                    {
                        sorted[n, 0] = values[i2, 0];
                        sorted[n, 1] = values[i2, 1];
                        sorted[n, 2] = values[i2, 2];
                        sorted[n, 3] = values[i2, 3];
                        sorted[n, 4] = values[i2, 4];
                        break;
                    }
                }
            }
            for (int i2 = 0; i2 < sorted.Length / 5; i2++)
            {
                shape.Fill.GradientStops[i2 + 1].Position = sorted[i2, 1];
                shape.Fill.GradientStops[i2 + 1].Color.RGB = (int)sorted[i2, 2];
                shape.Fill.GradientStops[i2 + 1].Transparency = sorted[i2, 3];
                shape.Fill.GradientStops[i2 + 1].Color.Brightness = sorted[i2, 4];
            }
            // Positions are read again after the rewrite, so the list is ascending before Reverse
            // flips it.
            List<float> reversedPositions = new List<float>();
            for (int i2 = 1; i2 <= gcnt; i2++)
            {
                reversedPositions.Add(shape.Fill.GradientStops[i2].Position);
            }
            reversedPositions.Reverse();
            for (int i2 = 1; i2 <= gcnt; i2++)
            {
                shape.Fill.GradientStops[i2].Position = reversedPositions[i2 - 1];
            }
        }

        // 去除光圈：将渐变形状转换为纯色
        private static async System.Threading.Tasks.Task<object> ExecuteApertureRemove(JObject payload)
        {
            try
            {
                PowerPoint.Application ppApp = PptHandler.Instance.pptApp;
                PowerPoint.Selection sel = ppApp.ActiveWindow.Selection;
                // Unlike the other operations, this one requires a selection of type
                // ppSelectionShapes, not merely a non-empty one.
                if (sel.Type is not PowerPoint.PpSelectionType.ppSelectionShapes)
                {
                    InfoBox.ShowWarning("请选中带渐变光圈的形状");
                    return new { success = false, message = "请选中带渐变光圈的形状" };
                }

                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out PowerPoint.ShapeRange sr))
                {
                    return new { success = false, message = "无法读取当前图形选区，请重新选择图形后再试" };
                }

                int count = sr.Count;
                for (int i = 1; i <= count; i++)
                {
                    PowerPoint.Shape shape = sr[i];
                    if (shape.Type is Office.MsoShapeType.msoGroup)
                    {
                        // Group items are walked with foreach here, one level deep, and only
                        // gradient-filled items are converted.
                        foreach (PowerPoint.Shape subShape in shape.GroupItems)
                        {
                            if (subShape.Fill.Type is Office.MsoFillType.msoFillGradient)
                            {
                                ProcessGradientRemove(subShape);
                            }
                        }
                    }
                    else if (shape.Fill.Type is Office.MsoFillType.msoFillGradient)
                    {
                        ProcessGradientRemove(shape);
                    }
                }

                // 保存配置
                SaveColorApertureConfig(payload);

                InfoBox.ShowInfo($"成功处理 {count} 个形状的去除光圈");
                return new { success = true, message = $"成功处理 {count} 个形状的去除光圈" };
            }
            catch (Exception ex)
            {
                LogHelper.Error("执行去除光圈时发生异常", ex);
                InfoBox.ShowError($"去除光圈失败: {ex.Message}");
                return new { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Sorting first makes stop 1 the lowest-position stop, and its color becomes the solid
        /// color. This method sets no transparency.
        /// </summary>
        private static void ProcessGradientRemove(PowerPoint.Shape shape)
        {
            int gcnt = shape.Fill.GradientStops.Count;
            float[,] values = new float[gcnt, 5];
            float[,] sorted = new float[gcnt, 5];
            List<float> positions = new List<float>();
            for (int i = 1; i <= gcnt; i++)
            {
                values[i - 1, 0] = i;
                values[i - 1, 1] = shape.Fill.GradientStops[i].Position;
                values[i - 1, 2] = shape.Fill.GradientStops[i].Color.RGB;
                values[i - 1, 3] = shape.Fill.GradientStops[i].Transparency;
                values[i - 1, 4] = shape.Fill.GradientStops[i].Color.Brightness;
                positions.Add(shape.Fill.GradientStops[i].Position);
            }
            positions.Sort();
            for (int col = 0; col < positions.Count; col++)
            {
                for (int i = 0; i < values.Length / 5; i++)
                {
                    if (values[i, 1] == positions[col])
                    {
                        sorted[col, 0] = values[i, 0];
                        sorted[col, 1] = values[i, 1];
                        sorted[col, 2] = values[i, 2];
                        sorted[col, 3] = values[i, 3];
                        sorted[col, 4] = values[i, 4];
                        break;
                    }
                }
            }
            for (int i = 0; i < sorted.Length / 5; i++)
            {
                shape.Fill.GradientStops[i + 1].Position = sorted[i, 1];
                shape.Fill.GradientStops[i + 1].Color.RGB = (int)sorted[i, 2];
                shape.Fill.GradientStops[i + 1].Transparency = sorted[i, 3];
                shape.Fill.GradientStops[i + 1].Color.Brightness = sorted[i, 4];
            }
            // The color is written to ForeColor before Solid() switches the fill type.
            shape.Fill.ForeColor.RGB = shape.Fill.GradientStops[1].Color.RGB;
            shape.Fill.Solid();
        }

        /// <summary>
        /// 保存光圈配置
        /// </summary>
        private static void SaveColorApertureConfig(JObject payload)
        {
            // Reads three option strings from the payload, filling any absent key with the same
            // default GetDefaultColorApertureSettings returns, and stores them as one JSON string
            // in application settings. For example, a payload holding only conversionType
            // solidToGradient saves pageRangeType current and apertureOptions sameColor alongside
            // it.
            try
            {
                var config = new
                {
                    pageRangeType = payload["pageRangeType"]?.ToString() ?? "current",
                    conversionType = payload["conversionType"]?.ToString() ?? "gradientToSolid",
                    apertureOptions = payload["apertureOptions"]?.ToString() ?? "sameColor"
                };

                string json = JsonConvert.SerializeObject(config);
                Miravik.PowerPoint.Properties.Settings.Default.ColorApertureConfig = json;
                // Save() persists the user setting, so a later LoadConfig request, even in another
                // session, reads this JSON back.
                Miravik.PowerPoint.Properties.Settings.Default.Save();

                LogHelper.Info($"保存配置成功: {json}");
            }
            catch (Exception ex)
            {
                // Failures are only logged and the caller is not told, so an operation's success
                // reply stands even if saving failed.
                LogHelper.Error($"保存配置失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 处理加载配置请求
        /// </summary>
        private static async Task<JToken> HandleLoadColorApertureConfig(JToken payload, WebViewUserControl form)
        {
            // Always replies with success true. The data is the saved settings when they parse and
            // the defaults otherwise; the message differs only when an unexpected error occurred.
            try
            {
                LogHelper.Info("=== LoadConfig 开始处理 ===");
                LogHelper.Info($"收到的payload: {payload?.ToString()}");

                // 从应用程序设置读取
                string savedJson = Miravik.PowerPoint.Properties.Settings.Default.ColorApertureConfig ?? "";
                object configObj;

                // A missing setting was already turned into an empty string above, so both missing
                // and empty settings skip parsing and use the defaults.
                if (!string.IsNullOrEmpty(savedJson))
                {
                    try
                    {
                        // Untyped DeserializeObject yields a JSON token tree, which
                        // JToken.FromObject below embeds unchanged as the data field.
                        configObj = JsonConvert.DeserializeObject(savedJson);
                        LogHelper.Info("成功加载已保存的配置");
                    }
                    catch (Exception parseEx)
                    {
                        LogHelper.Error($"JSON配置解析失败: {parseEx.Message}", parseEx);
                        configObj = GetDefaultColorApertureSettings();
                    }
                }
                else
                {
                    LogHelper.Info("没有找到保存的配置，使用默认配置");
                    configObj = GetDefaultColorApertureSettings();
                }

                return JToken.FromObject(new { success = true, data = configObj, message = "配置加载成功" });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载配置失败: {ex.Message}", ex);
                var defaultData = GetDefaultColorApertureSettings();
                // Even an unexpected error returns success true with the defaults, so the page
                // always receives a configuration it can apply.
                return JToken.FromObject(new { success = true, data = defaultData, message = "配置加载失败，使用默认配置" });
            }
        }

        /// <summary>
        /// 获取默认的光圈设置
        /// </summary>
        private static object GetDefaultColorApertureSettings()
        {
            // These three values must match the fallbacks in SaveColorApertureConfig. Otherwise a
            // first load and a save with missing keys would report different options.
            return new
            {
                pageRangeType = "current",
                conversionType = "gradientToSolid",
                apertureOptions = "sameColor"
            };
        }
    }
}
