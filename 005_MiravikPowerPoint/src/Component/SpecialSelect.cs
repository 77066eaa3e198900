/*
 * Hosts a web-view panel for picking shapes on the current slide, either by a feature they share
 * with a reference shape or by inverse, alternate or random choice, and for hiding or showing
 * shapes. Every message from the page goes through one handler. LoadConfig returns the saved
 * choices from application settings. ExecuteSpecialSelect queues the work on PowerPoint's STA
 * thread and returns at once. On that thread, alignmentType picks the branch: basic and
 * progressive build a list of shape names for PowerPointSelectionGuard to select, while enhanced
 * changes visibility directly. After each run the payload's option keys are saved, so the next
 * LoadConfig can restore them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Miravik.PowerPoint.Common;
using Miravik.PowerPoint.Properties;
using Slide = Microsoft.Office.Interop.PowerPoint.Slide;
using WebViewUserControl = Miravik.Mix.WebViewUserControl;

namespace Miravik.PowerPoint.Component
{
    public class SpecialSelect
    {
        /// <summary>
        /// Builds the panel from SpecialSelect.html in the add-in's PPTHtml folder, wires the
        /// message handler and a ready notice, and returns the control for the caller to host.
        /// </summary>
        public static System.Windows.Forms.UserControl ShowSpecialSelect()
        {
            var htmlPath = Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "SpecialSelect.html");
            var form = new WebViewUserControl(htmlPath);
            // The token returned here is the reply to the page. ExecuteSpecialSelect replies null
            // because its result is produced later on another thread.
            form.RegisterHandler(async (action, payload, id) =>
            {
                // The inner catch turns a failed or unknown action into a logged error, a message
                // box and a failure reply. The outer catch only sees exceptions raised while
                // logging or inside that inner catch, and it replies without a message box.
                try
                {
                    LogHelper.Info($"收到特殊选择消息: action={action}, payload={payload}");

                    try
                    {
                        switch (action)
                        {
                            case "LoadConfig":
                                return HandleLoadSpecialSelectConfig(payload, form);
                            case "ExecuteSpecialSelect":
                                // Returns before the selection runs and the queued work's result
                                // is not sent back, so the user learns the outcome only from the
                                // message boxes that work shows.
                                HandleExecuteSpecialSelectAsync(payload);
                                return null;
                            default:
                                // An unknown action falls into the inner catch and becomes a
                                // failure reply carrying this text.
                                throw new Exception("未知操作: " + action);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("特殊选择操作失败: " + action, ex);
                        InfoBox.ShowInfo("操作失败: " + ex.Message);
                        return JToken.FromObject(new { success = false, message = ex.Message });
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error("特殊选择消息处理异常: " + ex.Message, ex);
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });

            form.AddOnReadyActionAsync(async (web) =>
            {
                // Runs only after the web view reports ready, then sends a NotifyMessage to the
                // page.
                form.SendSafeMessage("NotifyMessage", new { message = "特殊选择功能已就绪" });
            });

            return form;
        }

        // 异步处理执行特殊选择
        private static void HandleExecuteSpecialSelectAsync(JObject data)
        {
            // The selection and the settings save both run inside the STA callback, in that order,
            // and the call is not awaited. HandleExecuteSpecialSelect catches its own errors and
            // returns a failure token, so the config is saved after every attempt, including
            // attempts that found no selection.
            PptStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    var result = HandleExecuteSpecialSelect(data);
                    
                    // 保存选择配置
                    SaveSpecialSelectConfig(data);
                    
                    return result;
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"处理特殊选择失败: {ex.Message}", ex);
                    InfoBox.ShowInfo($"处理失败: {ex.Message}");
                    return null;
                }
            });
        }

        // 处理执行特殊选择
        private static JToken HandleExecuteSpecialSelect(JToken payload)
        {
            try
            {
                // A missing alignmentType means basic. A value matching none of the three branches
                // leaves the match list empty and ends with the no-match message.
                string alignmentType = payload["alignmentType"]?.ToString() ?? "basic";
                
                // 获取当前应用程序
                Microsoft.Office.Interop.PowerPoint.Application app = PptStaHandler.Instance.GetApplication();
                if (app == null)
                {
                    throw new InvalidOperationException("PowerPoint 应用程序未初始化");
                }
                
                Selection sel = app.ActiveWindow.Selection;
                // The slide shown in the active window is the search scope for every branch.
                Slide slide = (Slide)app.ActiveWindow.View.Slide;
                // Only the enhanced showAll option works without a shape selection, since it
                // restores hidden shapes on the whole slide. Every other option needs a selected
                // shape range.
                var isShowAll = alignmentType == "enhanced" && payload["statisticsType"]?.ToString() == "showAll";

                if (!isShowAll && sel.Type != PpSelectionType.ppSelectionShapes)
                {
                    InfoBox.ShowInfo("请先选中一个形状");
                    return JToken.FromObject(new { success = false, message = "请先选中一个形状" });
                }
                
                Shape shape = null;
                ShapeRange selectedShapeRange = null;
                // For showAll, shape and selectedShapeRange stay null; the enhanced branch below
                // does not read them.
                if (!isShowAll)
                {
                    if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out selectedShapeRange))
                    {
                        return JToken.FromObject(new { success = false, message = "无法读取当前图形选区，请重新选择图形后再试" });
                    }

                    // The first shape of the selection (COM indexes start at 1) is the reference
                    // the basic branch compares against. Other selected shapes are not used as
                    // references.
                    shape = selectedShapeRange[1];
                }
                
                List<string> matchedShapes = new List<string>();
                
                if (alignmentType == "basic")
                {
                    // 基础功能 - 特征选择
                    matchedShapes = HandleFeatureSelection(payload, shape, slide);
                }
                else if (alignmentType == "progressive")
                {
                    // 进阶功能 - 操作选择
                    matchedShapes = HandleOperationSelection(payload, shape, slide, sel);
                }
                else if (alignmentType == "enhanced")
                {
                    // 增强功能 - 统计显示
                    HandleStatisticsDisplay(payload, slide, sel);
                    // The enhanced branch reports its own results by message box and skips the
                    // name-based selection step.
                    return JToken.FromObject(new { success = true });
                }
                
                // 执行选择
                if (matchedShapes.Count > 0)
                {
                    // Matches are passed as names rather than Ids, which is why the basic branch
                    // first makes the reference's name unique. A false return means the guard
                    // could not apply the selection.
                    if (PowerPointSelectionGuard.TrySelectShapes(slide, matchedShapes))
                    {
                        InfoBox.ShowInfo($"成功选择 {matchedShapes.Count} 个形状");
                    }
                    else
                    {
                        InfoBox.ShowInfo("匹配形状当前无法被选择");
                    }
                }
                else
                {
                    InfoBox.ShowInfo("未找到匹配的形状");
                }
                
                // count reports how many names matched, whether or not selecting them succeeded.
                return JToken.FromObject(new { success = true, count = matchedShapes.Count });
            }
            catch (Exception ex)
            {
                // Any exception from reading the window, the selection or the shapes ends here as
                // a logged error, a message box and a failure reply.
                LogHelper.Error("执行特殊选择失败", ex);
                InfoBox.ShowInfo($"执行失败: {ex.Message}");
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        // 处理基础功能 - 特征选择
        private static List<string> HandleFeatureSelection(JToken payload, Shape shape, Slide slide)
        {
            // Every branch scans only the top-level shapes of the slide and compares each one, the
            // reference included, with the reference shape.
            string featureCategory = payload["featureCategory"]?.ToString() ?? "shape";
            List<string> matchedShapes = new List<string>();
            
            // Renames any other shape that shares the reference's name before the scan, so the
            // collected names select without ambiguity. This edits the presentation.
            EnsureUniqueNames(slide, shape);
            
            if (featureCategory == "shape")
            {
                // 形状相关特征
                string shapeFeatureType = payload["shapeFeatureType"]?.ToString() ?? "size";
                
                foreach (Shape s in slide.Shapes)
                {
                    if (shapeFeatureType == "size")
                    {
                        // Sizes are compared with exact float equality in points, so widths of 100
                        // and 100.01 do not match.
                        if (s.Height == shape.Height && s.Width == shape.Width)
                        {
                            matchedShapes.Add(s.Name);
                        }
                    }
                    else if (shapeFeatureType == "type")
                    {
                        // Compares the broad MsoShapeType, for example autoshape versus picture,
                        // not the geometry of an autoshape.
                        if (s.Type == shape.Type)
                        {
                            matchedShapes.Add(s.Name);
                        }
                    }
                }
            }
            else if (featureCategory == "fill")
            {
                // 填充相关特征
                string fillFeatureType = payload["fillFeatureType"]?.ToString() ?? "fillType";
                
                // 检查形状是否有填充信息
                if (fillFeatureType == "fillType")
                {
                    // 检查是否有填充类型信息
                    if (shape.Fill.Type == Microsoft.Office.Core.MsoFillType.msoFillMixed)
                    {
                        InfoBox.ShowInfo("所选形状无填充");
                        return matchedShapes;
                    }
                }
                else if (fillFeatureType == "gradientStops")
                {
                    // 检查是否为渐变填充
                    if (shape.Fill.Type != Microsoft.Office.Core.MsoFillType.msoFillGradient)
                    {
                        InfoBox.ShowInfo("所选形状不是渐变填充");
                        return matchedShapes;
                    }
                }
                else if (fillFeatureType == "fillColor" || fillFeatureType == "fillTransparency")
                {
                    // 检查是否为纯色填充
                    if (shape.Fill.Type != Microsoft.Office.Core.MsoFillType.msoFillSolid)
                    {
                        InfoBox.ShowInfo("所选形状不是纯色填充");
                        return matchedShapes;
                    }
                }
                
                // The checks above ensure the reference has the fill kind each mode compares, so
                // the loop only needs to test each candidate's fill.
                foreach (Shape s in slide.Shapes)
                {
                    try
                    {
                        if (fillFeatureType == "fillType")
                        {
                            // 只要有填充就匹配
                            if (s.Fill.Type != Microsoft.Office.Core.MsoFillType.msoFillMixed && 
                                s.Type == shape.Type && s.Fill.Type == shape.Fill.Type)
                            {
                                matchedShapes.Add(s.Name);
                            }
                        }
                        else if (fillFeatureType == "gradientStops")
                        {
                            // 只要是渐变填充且渐变停止点数量相同就匹配
                            if (s.Fill.Type == Microsoft.Office.Core.MsoFillType.msoFillGradient && 
                                s.Type == shape.Type && s.Fill.Type == shape.Fill.Type)
                            {
                                // Only the number of gradient stops is compared, so a three-stop
                                // red gradient matches a three-stop blue one.
                                if (s.Fill.GradientStops.Count == shape.Fill.GradientStops.Count)
                                {
                                    matchedShapes.Add(s.Name);
                                }
                            }
                        }
                        else if (fillFeatureType == "fillColor")
                        {
                            // 只要是纯色填充且颜色相同就匹配
                            if (s.Type == shape.Type && s.Fill.Type == shape.Fill.Type &&
                                s.Fill.Type == Microsoft.Office.Core.MsoFillType.msoFillSolid)
                            {
                                // RGB is the packed colour integer, so colours must match exactly;
                                // transparency is ignored here.
                                if (s.Fill.ForeColor.RGB == shape.Fill.ForeColor.RGB)
                                {
                                    matchedShapes.Add(s.Name);
                                }
                            }
                        }
                        else if (fillFeatureType == "fillTransparency")
                        {
                            // 只要是纯色填充且透明度相同就匹配
                            if (s.Type == shape.Type && s.Fill.Type == shape.Fill.Type &&
                                s.Fill.Type == Microsoft.Office.Core.MsoFillType.msoFillSolid)
                            {
                                // Transparency is a float from 0 to 1 compared exactly, so 0.5
                                // matches only 0.5.
                                if (s.Fill.Transparency == shape.Fill.Transparency)
                                {
                                    matchedShapes.Add(s.Name);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // 如果读取填充属性失败，跳过这个形状
                        continue;
                    }
                }
            }
            else if (featureCategory == "line")
            {
                // 线条相关特征
                string lineFeatureType = payload["lineFeatureType"]?.ToString() ?? "lineColor";
                
                // 检查形状是否有线条
                try
                {
                    // Reading Line can throw for some shapes. A throw and a Visible other than
                    // msoTrue both end the search with the same message and an empty result.
                    if (shape.Line.Visible != Microsoft.Office.Core.MsoTriState.msoTrue)
                    {
                        InfoBox.ShowInfo("所选形状无线条");
                        return matchedShapes;
                    }
                }
                catch
                {
                    InfoBox.ShowInfo("所选形状无线条");
                    return matchedShapes;
                }
                
                foreach (Shape s in slide.Shapes)
                {
                    try
                    {
                        if (lineFeatureType == "lineColor")
                        {
                            // 线条颜色匹配
                            if (s.Type == shape.Type && s.Line.Visible == Microsoft.Office.Core.MsoTriState.msoTrue && 
                                shape.Line.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                            {
                                if (s.Line.ForeColor.RGB == shape.Line.ForeColor.RGB)
                                {
                                    matchedShapes.Add(s.Name);
                                }
                            }
                        }
                        else if (lineFeatureType == "lineTransparency")
                        {
                            // 线条透明度匹配
                            if (s.Type == shape.Type && s.Line.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                            {
                                // Line transparency and weight are compared exactly, as the fill
                                // values are. Weight is in points, so 1.5 matches only 1.5.
                                if (s.Line.Transparency == shape.Line.Transparency)
                                {
                                    matchedShapes.Add(s.Name);
                                }
                            }
                        }
                        else if (lineFeatureType == "lineWeight")
                        {
                            // 线条粗细匹配
                            if (s.Type == shape.Type && s.Line.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                            {
                                if (s.Line.Weight == shape.Line.Weight)
                                {
                                    matchedShapes.Add(s.Name);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // 如果读取线条属性失败，跳过这个形状
                        continue;
                    }
                }
            }
            
            return matchedShapes;
        }

        // 处理进阶功能 - 操作选择
        private static List<string> HandleOperationSelection(JToken payload, Shape shape, Slide slide, Selection sel)
        {
            // A missing operationType means inverse. An unknown value returns an empty list, which
            // the caller reports as no match.
            string operationType = payload["operationType"]?.ToString() ?? "inverse";
            List<string> matchedShapes = new List<string>();
            
            if (operationType == "inverse")
            {
                // 反向选择
                List<string> selectedIdList = new List<string>();
                List<string> allIdList = new List<string>();
                
                // When the selection is inside a group, the scope is that group's items; otherwise
                // it is the slide's top-level shapes.
                if (PowerPointSelectionGuard.HasChildShapeRange(sel))
                {
                    // 选中组合内部形状
                    if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out ShapeRange selectedChildRange))
                    {
                        return matchedShapes;
                    }

                    foreach (Shape selectedShape in selectedChildRange)
                    {
                        selectedIdList.Add(selectedShape.Name);
                    }
                    
                    // The first selected child's parent group supplies the full list of names.
                    foreach (Shape s in selectedChildRange[1].ParentGroup.GroupItems)
                    {
                        allIdList.Add(s.Name);
                    }
                    
                    // Names, not Ids, are subtracted, and each selected name removes one
                    // occurrence from the full list. With shapes A, B, C and D, and B and D
                    // selected, the result is A and C.
                    for (int i = 0; i < selectedIdList.Count; i++)
                    {
                        if (allIdList.Contains(selectedIdList[i]))
                        {
                            allIdList.Remove(selectedIdList[i]);
                        }
                    }
                }
                else
                {
                    // 选中普通形状或组合
                    if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out ShapeRange selectedShapeRange))
                    {
                        return matchedShapes;
                    }

                    foreach (Shape selectedShape in selectedShapeRange)
                    {
                        selectedIdList.Add(selectedShape.Name);
                    }
                    
                    foreach (Shape s in slide.Shapes)
                    {
                        allIdList.Add(s.Name);
                    }
                    
                    for (int i = 0; i < selectedIdList.Count; i++)
                    {
                        if (allIdList.Contains(selectedIdList[i]))
                        {
                            allIdList.Remove(selectedIdList[i]);
                        }
                    }
                }
                
                // The remaining names become the new selection. The list is empty when everything
                // in scope was selected.
                matchedShapes = allIdList;
            }
            else if (operationType == "alternate")
            {
                // 隔一个选择
                int zOrderParity;
                
                if (PowerPointSelectionGuard.HasChildShapeRange(sel))
                {
                    // 选中组合内部形状
                    if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out ShapeRange selectedChildRange))
                    {
                        return matchedShapes;
                    }

                    // Keeps every item whose z-order position has the same parity as the first
                    // selected item's position, with the reference itself included.
                    zOrderParity = selectedChildRange[1].ZOrderPosition % 2;
                    // ParentGroup.GroupItems is read again on each pass, using 1-based COM
                    // indexes.
                    for (int i = 1; i <= selectedChildRange[1].ParentGroup.GroupItems.Count; i++)
                    {
                        if (selectedChildRange[1].ParentGroup.GroupItems[i].ZOrderPosition % 2 == zOrderParity)
                        {
                            matchedShapes.Add(selectedChildRange[1].ParentGroup.GroupItems[i].Name);
                        }
                    }
                }
                else
                {
                    // 选中普通形状或组合
                    if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out ShapeRange selectedShapeRange))
                    {
                        return matchedShapes;
                    }

                    // Worked example: with six top-level shapes and the reference at z-order
                    // position 4, the parity is 0 and positions 2, 4 and 6 are chosen.
                    zOrderParity = selectedShapeRange[1].ZOrderPosition % 2;
                    for (int i = 1; i <= slide.Shapes.Count; i++)
                    {
                        if (slide.Shapes[i].ZOrderPosition % 2 == zOrderParity)
                        {
                            matchedShapes.Add(slide.Shapes[i].Name);
                        }
                    }
                }
            }
            else if (operationType == "random")
            {
                // 随机选择
                Random ran = new Random();
                
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out ShapeRange selectedShapeRange))
                {
                    InfoBox.ShowInfo("请先选择形状");
                    return matchedShapes;
                }

                // If the first selected shape is a group, shapes are drawn from its items.
                // Otherwise they are drawn from the slide's top-level shapes, whatever else is
                // selected.
                Shape selectedShape = selectedShapeRange[1];
                if (selectedShape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)
                {
                    // At least three candidates are required. With fewer, the user is told and
                    // nothing is selected.
                    if (selectedShape.GroupItems.Count >= 3)
                    {
                        // Next(2, n + 1) yields a target between 2 and n inclusive. The loop draws
                        // that many 1-based indexes and skips repeats, so the result holds between
                        // 1 and target names. With five items and a target of 3, the draws 2, 5, 2
                        // give two names.
                        int ranCount = ran.Next(2, selectedShape.GroupItems.Count + 1);
                        
                        for (int i = 1; i <= ranCount; i++)
                        {
                            int ranShape = ran.Next(1, selectedShape.GroupItems.Count + 1);
                            if (!matchedShapes.Contains(selectedShape.GroupItems[ranShape].Name))
                            {
                                matchedShapes.Add(selectedShape.GroupItems[ranShape].Name);
                            }
                        }
                    }
                    else
                    {
                        InfoBox.ShowInfo("页面形状太少了，多加一些形状再试试");
                        return new List<string>();
                    }
                }
                else
                {
                    if (slide.Shapes.Count >= 3)
                    {
                        // Same scheme as for group items, applied to the slide's top-level shapes.
                        int ranCount = ran.Next(2, slide.Shapes.Count + 1);
                        
                        for (int i = 1; i <= ranCount; i++)
                        {
                            int ranShape = ran.Next(1, slide.Shapes.Count + 1);
                            if (!matchedShapes.Contains(slide.Shapes[ranShape].Name))
                            {
                                matchedShapes.Add(slide.Shapes[ranShape].Name);
                            }
                        }
                    }
                    else
                    {
                        InfoBox.ShowInfo("页面形状太少了，多加一些形状再试试");
                        return new List<string>();
                    }
                }
            }
            
            return matchedShapes;
        }

        // 处理增强功能 - 统计显示
        private static void HandleStatisticsDisplay(JToken payload, Slide slide, Selection sel)
        {
            // A missing statisticsType means hideSelected. hideSelected hides the visible selected
            // shapes, showAll reveals hidden top-level shapes and hidden group items, and any
            // other value does nothing.
            string statisticsType = payload["statisticsType"]?.ToString() ?? "hideSelected";
            
            if (statisticsType == "hideSelected")
            {
                // 隐藏选中形状
                if (sel.Type != PpSelectionType.ppSelectionShapes)
                {
                    InfoBox.ShowInfo("请先选择元素");
                    return;
                }
                
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out ShapeRange selectedShapeRange))
                {
                    InfoBox.ShowInfo("无法读取当前图形选区，请重新选择图形后再试");
                    return;
                }

                int hiddenCount = 0;
                // Only shapes that were visible are counted as they are hidden, so hidden ones
                // already in the selection add nothing.
                for (int i = 1; i <= selectedShapeRange.Count; i++)
                {
                    // A shape whose visibility cannot be read or set is skipped and not counted.
                    try
                    {
                        Shape shape = selectedShapeRange[i];
                        if (shape.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                        {
                            shape.Visible = Microsoft.Office.Core.MsoTriState.msoFalse;
                            hiddenCount++;
                        }
                    }
                    catch
                    {
                        continue;
                    }
                }
                
                // No message is shown when nothing was hidden.
                if (hiddenCount > 0)
                {
                    InfoBox.ShowInfo($"已隐藏 {hiddenCount} 个形状");
                }
            }
            else if (statisticsType == "showAll")
            {
                // 显示所有隐藏形状
                int shownCount = 0;
                
                // 显示页面上的形状
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    try
                    {
                        Shape shape = slide.Shapes[i];
                        // Only shapes that are explicitly msoFalse are revealed; other states are
                        // left alone.
                        if (shape.Visible == Microsoft.Office.Core.MsoTriState.msoFalse)
                        {
                            shape.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                            shownCount++;
                        }
                    }
                    catch
                    {
                        continue;
                    }
                }
                
                // 显示组合内的形状
                shownCount += ShowAllNestedShapes(slide);
                
                // The total includes the group items revealed by ShowAllNestedShapes. No message
                // appears when nothing was hidden.
                if (shownCount > 0)
                {
                    InfoBox.ShowInfo($"已显示 {shownCount} 个形状");
                }
            }
        }

        // 确保名称唯一
        private static void EnsureUniqueNames(Slide slide, Shape selectedShape)
        {
            // Compares every top-level shape with the reference. A shape with the same name but a
            // different Id gets "_" and its 1-based index appended. If shapes 2 and 5 are both
            // named Box and shape 2 is the reference, shape 5 becomes Box_5. Only duplicates of
            // the reference's name are changed.
            for (int i = 1; i <= slide.Shapes.Count; i++)
            {
                Shape currentShape = slide.Shapes[i];
                if (currentShape.Name == selectedShape.Name && currentShape.Id != selectedShape.Id)
                {
                    currentShape.Name = currentShape.Name + "_" + i.ToString();
                }
            }
        }

        // 显示所有嵌套形状
        private static int ShowAllNestedShapes(Slide slide)
        {
            // Walks each top-level group and reveals each of its items whose Visible is msoFalse,
            // returning how many it changed. Items and groups that throw are skipped.
            int shownCount = 0;
            
            for (int i = 1; i <= slide.Shapes.Count; i++)
            {
                try
                {
                    Shape shape = slide.Shapes[i];
                    if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)
                    {
                        if (shape.GroupItems != null)
                        {
                            for (int j = 1; j <= shape.GroupItems.Count; j++)
                            {
                                try
                                {
                                    Shape nestedShape = shape.GroupItems[j];
                                    if (nestedShape.Visible == Microsoft.Office.Core.MsoTriState.msoFalse)
                                    {
                                        nestedShape.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                                        shownCount++;
                                    }
                                }
                                catch
                                {
                                    continue;
                                }
                            }
                        }
                    }
                }
                catch
                {
                    continue;
                }
            }
            
            return shownCount;
        }

        // 处理显示消息
        private static JToken HandleShowMessage(JToken payload)
        {
            // Shows the payload's message text, or a fixed default when message is absent, and
            // replies with a success flag.
            try
            {
                string message = payload["message"]?.ToString() ?? "消息";
                InfoBox.ShowInfo(message);
                return JToken.FromObject(new { success = true });
            }
            catch (Exception ex)
            {
                LogHelper.Error("显示消息失败", ex);
                return JToken.FromObject(new { success = false, message = ex.Message });
            }
        }

        // 处理加载配置
        private static JToken HandleLoadSpecialSelectConfig(JToken payload, WebViewUserControl form)
        {
            // The payload is only logged. The saved settings string is parsed and returned as
            // config, and an empty setting or unparsable JSON gives a null config. Every path, the
            // outer catch included, replies with success set to true.
            try
            {
                LogHelper.Info("=== LoadConfig 开始处理 ===");
                LogHelper.Info($"收到的payload: {payload}");
                
                string configJson = Settings.Default.SpecialSelectConfig ?? "";
                
                object config = null;
                if (!string.IsNullOrEmpty(configJson))
                {
                    try
                    {
                        // With no target type, DeserializeObject returns a JToken tree, which
                        // FromObject below embeds as nested JSON.
                        config = JsonConvert.DeserializeObject(configJson);
                        LogHelper.Info("成功加载已保存的配置");
                    }
                    catch (Exception formatEx)
                    {
                        LogHelper.Error($"JSON配置解析失败: {formatEx.Message}", formatEx);
                        config = null;
                    }
                }
                else
                {
                    LogHelper.Info("没有找到保存的配置，返回null，前端将使用自己的默认值");
                    config = null;
                }
                
                return JToken.FromObject(new { success = true, config, message = config != null ? "配置加载成功" : "没有保存的配置，使用前端默认值" });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载配置失败: {ex.Message}", ex);
                
                // 返回null配置，让前端使用默认值
                return JToken.FromObject(new { success = true, config = (object)null, message = "配置加载失败，使用前端默认值" });
            }
        }

        // 保存特殊选择配置
        private static void SaveSpecialSelectConfig(JObject data)
        {
            // Copies seven option keys from the payload. Absent keys become null and are written
            // as null in the JSON, which LoadConfig later returns as stored. Settings.Default.Save
            // persists the value at once, and any failure is only logged.
            try
            {
                var config = new
                {
                    alignmentType = data?["alignmentType"]?.ToString(),
                    featureCategory = data?["featureCategory"]?.ToString(),
                    shapeFeatureType = data?["shapeFeatureType"]?.ToString(),
                    fillFeatureType = data?["fillFeatureType"]?.ToString(),
                    lineFeatureType = data?["lineFeatureType"]?.ToString(),
                    operationType = data?["operationType"]?.ToString(),
                    statisticsType = data?["statisticsType"]?.ToString()
                };
                
                string configJson = JsonConvert.SerializeObject(config);
                Settings.Default.SpecialSelectConfig = configJson;
                Settings.Default.Save();
                LogHelper.Info($"保存配置成功: {configJson}");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存配置失败: {ex.Message}", ex);
            }
        }
    }
}
