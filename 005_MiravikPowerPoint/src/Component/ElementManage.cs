/*
 * Runs PowerPoint element operations requested from a WebView2 panel that loads
 * PPTHtml\ElementManage.html from the add-in folder. Messages from the page arrive in one
 * registered handler, which passes the work to PptStaHandler and dispatches on the action name.
 * "ExecuteElementManage" reads the payload, gets the running PowerPoint application and the active
 * window's selection, and chooses one of two clipboard-based routines. One spreads the selected
 * shapes of a slide across the following slides, one shape per slide. The other gathers matching
 * shapes from several selected slides onto one new slide placed after them.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Miravik.PowerPoint.Common;
using System.Collections.Generic;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace Miravik.PowerPoint.Component
{
    public class ElementManage
    {
        #region 主方法

        /// <summary>
        /// 显示元素处理控件
        /// </summary>
        public static UserControl ShowElementManage()
        {
            var form = new WebViewUserControl(System.IO.Path.Combine(MiravikInfo.CurrentPath, @"PPTHtml\ElementManage.html"));

            // Every page message comes through this one callback with an action name, a JSON
            // payload and an id. The handler itself returns null in every case, so any JToken
            // built inside the queued lambda is not what this callback hands back.
            form.RegisterHandler(async (action, payload, id) =>
            {
                // Every PowerPoint and UI call below is made inside this lambda, which is passed
                // to PptStaHandler.Instance.InvokeOnSTAAsync instead of being run directly on the
                // WebView callback.
                PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                {
                    try
                    {
                        switch (action)
                        {
                            case "ExecuteElementManage":
                                return HandleExecuteElementManage(payload);
                            case "ShowHelp":
                                // 处理帮助请求 显示自定义的帮助窗口
                                try
                                {
                                    LogHelper.Info("收到 ShowHelp 请求");
                                    // A missing payload or missing key becomes an empty string, so
                                    // ShowCtrlHelp always receives three non-null strings.
                                    var helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                                    var helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                                    var helpContent = payload?["helpContent"]?.Value<string>() ?? "";
                                    LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");
                                    // The help window is a WinForms UI, so it is shown on the
                                    // control's own thread; when the current thread is already
                                    // that thread it is called directly.
                                    if (form.InvokeRequired)
                                    {
                                        form.Invoke(new Action(() =>
                                        {
                                            try
                                            {
                                                LogHelper.Info("在 UI 线程中执行 HelpManager.ShowCtrlHelp");
                                                HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                                LogHelper.Info("HelpManager.ShowCtrlHelp 执行完成");
                                            }
                                            catch (Exception ex)
                                            {
                                                // A failure inside the marshalled call is only
                                                // logged, and ShowHelp still reports completion
                                                // afterwards.
                                                LogHelper.Error($"执行帮助失败(Invoke 内): {ex.Message}", ex);
                                            }
                                        }));
                                    }
                                    else
                                    {
                                        try
                                        {
                                            LogHelper.Info("当前线程为 UI 线程，直接执行 HelpManager.ShowCtrlHelp");
                                            HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                            LogHelper.Info("HelpManager.ShowCtrlHelp 执行完成");
                                        }
                                        catch (Exception ex)
                                        {
                                            LogHelper.Error($"执行帮助失败(直接调用): {ex.Message}", ex);
                                        }
                                    }
                                    LogHelper.Info("ShowHelp 请求处理完成");
                                    // ShowHelp has no result for the page, so the lambda returns
                                    // null whether or not the help window opened.
                                    return null;
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error($"处理 ShowHelp 请求失败: {ex.Message}", ex);
                                    return null;
                                }
                            default:
                                // Any action other than the two above is thrown here and ends in
                                // the outer catch, which logs it, shows it to the user and builds
                                // a failure object.
                                throw new Exception($"未知操作: {action}");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"元素处理操作失败: {action}", ex);
                        InfoBox.ShowInfo($"操作失败: {ex.Message}");
                        // Every error in this lambda takes this path, so the user sees an InfoBox
                        // and a { success = false, message } token is built instead of the
                        // exception leaving the lambda.
                        return JToken.FromObject(new { success = false, message = ex.Message });
                    }
                });
                return null;
            });

            // Once the page is ready, a NotifyMessage is pushed so the page can report that the
            // feature is available.
            form.AddOnReadyActionAsync(async (web) =>
            {
                form.SendSafeMessage("NotifyMessage", new
                {
                    data = "元素处理功能已就绪"
                });
            });

            // The control is returned to the caller, which is expected to place it in a task pane
            // or form.
            return form;
        }

        #endregion

        #region 辅助方法

        /// <summary>
        /// 处理执行元素处理
        /// </summary>
        private static JToken HandleExecuteElementManage(JToken payload)
        {
            try
            {
                // A missing alignmentType is treated as "basic", so an empty payload runs the
                // one-shape-per-slide routine.
                var alignmentType = payload["alignmentType"]?.ToString() ?? "basic";
                var app = PptStaHandler.Instance.GetApplication();
                // Without an application object no selection or slides can be read, so this is
                // thrown and converted to a failure result by the catch below.
                if (app == null)
                {
                    throw new InvalidOperationException("PowerPoint 应用程序未初始化");
                }

                // Both objects are taken once from the active window and presentation and passed
                // down, so the routines work on the selection as it was at this moment.
                var sel = app.ActiveWindow.Selection;
                var slides = app.ActivePresentation.Slides;

                // 检查选中元素
                if (sel.Type == PpSelectionType.ppSelectionNone)
                {
                    return JToken.FromObject(new { success = false, message = "请选中至少一个图形，注意不要选占位符" });
                }

                // 根据操作类型执行不同的处理
                if (alignmentType == "basic")
                {
                    var basicOption = payload["basicOption"]?.ToString() ?? "old";
                    return HandleImagePagination(sel, slides, basicOption);
                }
                else if (alignmentType == "progressive")
                {
                    var mergeType = payload["mergeType"]?.ToString() ?? "image";
                    return HandleElementMerge(sel, slides, mergeType);
                }

                // Any other alignmentType value gets this failure result without touching the
                // presentation.
                return JToken.FromObject(new { success = false, message = "未知的操作类型" });
            }
            catch (Exception ex)
            {
                // Errors from reading the selection or the payload land here, and the user is
                // shown the message as well as receiving it in the result.
                LogHelper.Error("执行元素处理失败", ex);
                InfoBox.ShowInfo($"执行失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 处理图片排序 (依次粘贴)
        /// </summary>
        private static JToken HandleImagePagination(Selection sel, Slides slides, string option)
        {
            try
            {
                // When the selection cannot be read as a shape range, a failure result is returned
                // before any shape is renamed.
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var range))
                {
                    return JToken.FromObject(new
                    {
                        success = false,
                        message = "无法读取当前图形选区，请重新选择图形后再试"
                    });
                }

                // For a shape selection the slide range is the slide holding those shapes, so this
                // is the slide every shape is copied from.
                int sourceSlideIndex = sel.SlideRange.SlideNumber;
                // The count is taken before renaming and drives both copy loops, one shape per
                // target slide.
                int selectedCount = range.Count;

                // 生成临时名称并记录原始 Name
                var originalNames = new System.Collections.Generic.List<string>();
                var copiedNames = new System.Collections.Generic.List<string>();
                // Each selected shape gets its 1-based position appended to its name, so
                // Shapes[name] on the source slide finds exactly that shape even when two selected
                // shapes shared a name; for example two shapes named "Picture 1" become "Picture
                // 1_1" and "Picture 1_2".
                for (int i = 1; i <= range.Count; i++)
                {
                    originalNames.Add(range[i].Name);
                    range[i].Name = range[i].Name + "_" + i;
                    copiedNames.Add(range[i].Name);
                }

                // "old" reuses existing slides: with the source at slide 3 and two shapes, shape 1
                // goes to slide 4 and shape 2 to slide 5.
                if (option == "old")
                {
                    // 覆盖后续页面
                    for (int idx = 1; idx <= selectedCount; idx++)
                    {
                        slides[sourceSlideIndex].Shapes[copiedNames[idx - 1]].Copy();
                        // When the target index passes the last slide, the shape is still copied
                        // but nothing is pasted, so with five slides and the source at 4 only the
                        // first shape is placed.
                        if (sourceSlideIndex + idx <= slides.Count)
                        {
                            slides[sourceSlideIndex + idx].Shapes.Paste();
                        }
                    }
                }
                else if (option == "new")
                {
                    // 新建页面
                    for (int idx = 1; idx <= selectedCount; idx++)
                    {
                        // "new" inserts a fresh slide for each shape; the inserts fall after the
                        // source slide, so its index stays valid throughout the loop.
                        slides[sourceSlideIndex].Shapes[copiedNames[idx - 1]].Copy();
                        // Each new slide takes the source slide's layout, so pasted shapes sit on
                        // a slide with the same master and placeholders as the source.
                        var layout = slides[sourceSlideIndex].CustomLayout;
                        // With the source at 3 and two shapes, new slides are inserted at 4 and
                        // then 5, leaving the slides that used to follow slide 3 after them.
                        slides.AddSlide(sourceSlideIndex + idx, layout).Shapes.Paste();
                    }
                }

                // 恢复原始名称
                for (int i = 0; i < originalNames.Count; i++)
                {
                    // Shapes are found again by their temporary names on the source slide and
                    // given back their old names; the pasted copies keep whatever names the paste
                    // gave them.
                    slides[sourceSlideIndex].Shapes[copiedNames[i]].Name = originalNames[i];
                }

                InfoBox.ShowInfo($"成功处理 {selectedCount} 个图形");
                // The reported count is the number of selected shapes, including any that found no
                // target slide under "old".
                return JToken.FromObject(new { success = true, count = selectedCount });
            }
            catch (Exception ex)
            {
                // Errors are logged and returned without an InfoBox, unlike the outer handler.
                LogHelper.Error("执行依次粘贴失败", ex);
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// 元素合并 (收入)
        /// </summary>
        private static JToken HandleElementMerge(Selection sel, Slides slides, string mergeType)
        {
            try
            {
                // The image and textbox modes share one path: a new slide after the selection
                // receives a copy of every matching shape from each selected slide.
                if (mergeType == "image" || mergeType == "textbox")
                {
                    // 只支持选中幻灯片
                    if (sel.Type != PpSelectionType.ppSelectionSlides)
                    {
                        var typeText = mergeType == "image" ? "图片" : "文本框";
                        return JToken.FromObject(new { success = false, message = $"请选中包含{typeText}的多页幻灯片" });
                    }

                    // 获取选中幻灯片的最后一页
                    int lastIndex = sel.SlideRange[sel.SlideRange.Count].SlideNumber;
                    // The collecting slide copies the layout of the last selected slide and is
                    // inserted directly after it, so for slides 2 to 4 it becomes slide 5.
                    CustomLayout layout = slides[lastIndex].CustomLayout;
                    // 在选中的最后一页的下一页创建一个新幻灯片
                    Slide collectSlide = slides.AddSlide(lastIndex + 1, layout);

                    int collectCount = 0;
                    // The slide range is walked in the selection's own order and each slide's
                    // shapes in their collection order, which sets the stacking order of the
                    // pasted copies.
                    foreach (Slide s in sel.SlideRange)
                    {
                        foreach (Shape shape in s.Shapes)
                        {
                            bool shouldCollect = false;

                            if (mergeType == "image")
                            {
                                // Only embedded pictures count in image mode; other shape types
                                // are passed over.
                                shouldCollect = shape.Type == Microsoft.Office.Core.MsoShapeType.msoPicture;
                            }
                            else if (mergeType == "textbox")
                            {
                                try
                                {
                                    // A shape counts as text when it is a text box or when either
                                    // text-frame API reports text, so autoshapes and placeholders
                                    // with text are collected too.
                                    shouldCollect = shape.Type == Microsoft.Office.Core.MsoShapeType.msoTextBox ||
                                                  (shape.TextFrame != null && shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue) ||
                                                  (shape.TextFrame2 != null && shape.TextFrame2.HasText == Microsoft.Office.Core.MsoTriState.msoTrue);
                                }
                                catch
                                {
                                    // 忽略异常，保持默认值
                                }
                            }

                            if (shouldCollect)
                            {
                                // A shape that fails to copy or paste is skipped and not counted,
                                // and the loop goes on with the next shape.
                                try
                                {
                                    shape.Copy();
                                    collectSlide.Shapes.Paste();
                                    collectCount++;
                                }
                                catch
                                {
                                    // 忽略无法复制的形状
                                }
                            }
                        }
                    }

                    // 如果没有找到符合条件的元素，删除刚创建的空页面
                    if (collectSlide.Shapes.Count <= 2 || collectCount == 0)
                    {
                        try
                        {
                            // A failed delete is ignored so that the "nothing found" message still
                            // reaches the user.
                            collectSlide.Delete();
                        }
                        catch
                        {
                            // 忽略删除失败
                        }
                        var typeText = mergeType == "image" ? "图片" : "文本框";
                        InfoBox.ShowInfo($"所选页面中没有{typeText}");
                        return JToken.FromObject(new { success = false, message = $"所选页面中没有{typeText}" });
                    }

                    // Success reports how many shapes were pasted, not how many matched.
                    return JToken.FromObject(new { success = true, count = collectCount });
                }
                else if (mergeType == "shape" || mergeType == "all")
                {
                    // 只支持选中幻灯片
                    if (sel.Type != PpSelectionType.ppSelectionSlides)
                    {
                        var typeText = mergeType == "shape" ? "自选图形/自绘图形/线条/组合" : "元素";
                        return JToken.FromObject(new { success = false, message = $"请选中包含{typeText}的多页幻灯片" });
                    }

                    // 获取选中幻灯片的最后一页
                    int lastIndex = sel.SlideRange[sel.SlideRange.Count].SlideNumber;
                    // As above, the collecting slide takes the last selected slide's layout and is
                    // inserted right after it.
                    CustomLayout layout = slides[lastIndex].CustomLayout;
                    // 在选中的最后一页的下一页创建一个新幻灯片
                    Slide collectSlide = slides.AddSlide(lastIndex + 1, layout);

                    int collectCount = 0;
                    foreach (Slide s in sel.SlideRange)
                    {
                        foreach (Shape shape in s.Shapes)
                        {
                            bool shouldCollect = false;

                            if (mergeType == "shape")
                            {
                                // 自选图形、自绘图形、线条、组合
                                shouldCollect = shape.Type == Microsoft.Office.Core.MsoShapeType.msoAutoShape ||
                                              shape.Type == Microsoft.Office.Core.MsoShapeType.msoFreeform ||
                                              shape.Type == Microsoft.Office.Core.MsoShapeType.msoLine ||
                                              shape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup;
                            }
                            else // mergeType == "all"
                            {
                                // 所有元素
                                shouldCollect = true;
                            }

                            if (shouldCollect)
                            {
                                try
                                {
                                    shape.Copy();
                                    collectSlide.Shapes.Paste();
                                    collectCount++;
                                }
                                catch
                                {
                                    // 忽略无法复制的形状
                                }
                            }
                        }
                    }

                    // 如果没有找到符合条件的元素，删除刚创建的空页面
                    if (collectSlide.Shapes.Count <= 2 || collectCount == 0)
                    {
                        try
                        {
                            collectSlide.Delete();
                        }
                        catch
                        {
                            // 忽略删除失败
                        }
                        // In all mode an empty result means the selected slides gave nothing that
                        // could be copied, so the message says the pages are empty.
                        var emptyMessage = mergeType == "shape" ? "所选页面中没有自选图形/自绘图形/线条/组合" : "所选页面为空";
                        InfoBox.ShowInfo(emptyMessage);
                        return JToken.FromObject(new { success = false, message = emptyMessage });
                    }

                    return JToken.FromObject(new { success = true, count = collectCount });
                }

                // 合并由用户自主选择的元素
                var range = sel.SlideRange;
                var elementsToMerge = new List<Shape>();

                // 收集所有需要合并的元素
                foreach (Slide slide in range)
                {
                    foreach (Shape shape in slide.Shapes)
                    {
                        bool shouldInclude = false;

                        switch (mergeType)
                        {
                            case "image":
                                shouldInclude = shape.Type == Microsoft.Office.Core.MsoShapeType.msoPicture ||
                                              shape.Type == Microsoft.Office.Core.MsoShapeType.msoLinkedPicture ||
                                              shape.Type == Microsoft.Office.Core.MsoShapeType.msoLinkedOLEObject;
                                break;
                            case "textbox":
                                shouldInclude = shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue;
                                break;
                            case "shape":
                                shouldInclude = shape.Type != Microsoft.Office.Core.MsoShapeType.msoPicture &&
                                              shape.Type != Microsoft.Office.Core.MsoShapeType.msoLinkedPicture &&
                                              shape.Type != Microsoft.Office.Core.MsoShapeType.msoLinkedOLEObject &&
                                              shape.HasTextFrame != Microsoft.Office.Core.MsoTriState.msoTrue;
                                break;
                            case "all":
                                shouldInclude = true;
                                break;
                        }

                        if (shouldInclude)
                        {
                            elementsToMerge.Add(shape);
                        }
                    }
                }

                if (elementsToMerge.Count == 0)
                {
                    return JToken.FromObject(new { success = false, message = "未找到符合条件的元素" });
                }

                // 将所有元素复制到第一个幻灯片
                var targetSlide = range[1];
                var movedElements = new List<Shape>();

                foreach (Slide slide in range)
                {
                    foreach (Shape shape in slide.Shapes)
                    {
                        bool shouldInclude = false;

                        switch (mergeType)
                        {
                            case "image":
                                shouldInclude = shape.Type == Microsoft.Office.Core.MsoShapeType.msoPicture ||
                                              shape.Type == Microsoft.Office.Core.MsoShapeType.msoLinkedPicture ||
                                              shape.Type == Microsoft.Office.Core.MsoShapeType.msoLinkedOLEObject;
                                break;
                            case "textbox":
                                shouldInclude = shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue;
                                break;
                            case "shape":
                                shouldInclude = shape.Type != Microsoft.Office.Core.MsoShapeType.msoPicture &&
                                              shape.Type != Microsoft.Office.Core.MsoShapeType.msoLinkedPicture &&
                                              shape.Type != Microsoft.Office.Core.MsoShapeType.msoLinkedOLEObject &&
                                              shape.HasTextFrame != Microsoft.Office.Core.MsoTriState.msoTrue;
                                break;
                            case "all":
                                shouldInclude = true;
                                break;
                        }

                        if (shouldInclude)
                        {
                            // 如果不是第一个幻灯片，复制到第一个幻灯片
                            if (slide != targetSlide)
                            {
                                shape.Copy();
                                targetSlide.Shapes.Paste();
                                movedElements.Add(targetSlide.Shapes[targetSlide.Shapes.Count]);
                            }
                            else
                            {
                                movedElements.Add(shape);
                            }
                        }
                    }
                }

                // 分组
                if (movedElements.Count > 1)
                {
                    var shapeNames = movedElements.Select(s => s.Name).ToArray();
                    targetSlide.Shapes.Range(shapeNames).Group();
                }

                InfoBox.ShowInfo($"成功合并 {elementsToMerge.Count} 个元素到第一页");
                return JToken.FromObject(new { success = true, count = elementsToMerge.Count });
            }
            catch (Exception ex)
            {
                // Errors from either merge path are logged and returned as a failure result; any
                // slide already inserted before the error stays in the presentation.
                LogHelper.Error("执行元素合并失败", ex);
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        #endregion
    }
}
