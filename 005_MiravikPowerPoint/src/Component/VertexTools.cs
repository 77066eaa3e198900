/*
 * Builds a WebView-hosted vertex tool panel for PowerPoint and carries out its commands on the
 * current selection. The page sends messages to the handler registered in ShowVertexTools.
 * LoadConfig is answered at once with saved or default settings. vertexTools is queued on the STA
 * handler, where HandleVertexTools routes by alignmentType and its sub-keys to a shape editor
 * (triangle, rectangle or trapezoid subdivision, curve straightening, polyline extension) or a
 * connector (radial, nearest-neighbour chain, group-to-group). Each editor reports through an
 * InfoBox and a JToken with a success flag, and after a run the chosen options are merged into the
 * VertexToolsConfig user setting that the next LoadConfig reads back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.PowerPoint.Common;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PowerPointWps = Microsoft.Office.Interop.PowerPoint;
using CaLog = Miravik.Common.LogHelper;
namespace Miravik.PowerPoint.Component
{
    public class VertexTools
    {
        #region 顶点工具
        /// <summary>
        /// 显示顶点工具界面
        /// </summary>
        /// <returns>UserControl</returns>
        public static System.Windows.Forms.UserControl ShowVertexTools()
        {
            
            // The page file is looked up in a PPTHtml folder under MiravikInfo.CurrentPath, and
            // the control is given only this path.
            string htmlPath = System.IO.Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "VertexTools.html");
            var form = new Miravik.Mix.WebViewUserControl(htmlPath);
            // Every message from the page arrives here with an action name, a payload and an id.
            // Both branches finish without waiting. LoadConfig returns the settings object, while
            // vertexTools only queues the work and returns null, so the page gets no tool result
            // through this reply and sees the outcome in the InfoBox shown later.
            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    LogHelper.Info($"收到顶点工具消息: action={action}, payload={payload}");
                    // The inner try turns an operation failure, including the unknown-action
                    // exception below, into an InfoBox plus a failure object. The outer catch only
                    // logs and returns the same kind of object without showing a box.
                    try
                    {
                        switch (action)
                        {
                            case "LoadConfig":
                                // Called directly rather than through the STA queue, since it
                                // reads only the stored settings and no PowerPoint objects.
                                return HandleLoadVertexToolsConfig(payload, form);
                                
                            case "vertexTools":
                                // Fire-and-forget: this returns as soon as the work is queued, and
                                // whatever the STA work produces is not passed back through this
                                // reply.
                                HandleVertexToolsAsync(payload);
                                return null; // 异步处理，立即返回
                                
                            default:
                                // Unknown actions throw, so they go through the same logging and
                                // InfoBox path as a failed operation.
                                throw new Exception("未知操作: " + action);
                        }
                    }
                    catch (Exception opEx)
                    {
                        LogHelper.Error($"顶点工具操作失败: {action}", opEx);
                        InfoBox.ShowInfo($"操作失败: {opEx.Message}");
                        return JToken.FromObject(new { success = false, error = opEx.Message });
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"顶点工具消息处理异常: {ex.Message}", ex);
                    return JToken.FromObject(new { success = false, error = ex.Message });
                }
            });
            form.AddOnReadyActionAsync(async (web) =>
            {
                // Sent through SendSafeMessage only once the web view has reported ready.
                form.SendSafeMessage("NotifyMessage", new { message = "顶点工具功能已就绪" });
            });
            // The caller receives the control and is responsible for hosting it.
            return form;
        }
        
        /// <summary>
        /// 异步处理顶点工具
        /// </summary>
        private static void HandleVertexToolsAsync(JObject data)
        {
            // 在STA线程上异步执行，避免阻塞UI
            PptStaHandler.Instance.InvokeOnSTAAsync(() => {
                try
                {
                    // Both HandleVertexTools and SaveVertexToolsConfig catch their own exceptions.
                    // So the settings are saved after every run, whatever result the tool
                    // reported, and this catch is reached only by failures outside them.
                    JToken result = HandleVertexTools(data);
                    
                    // 保存配置
                    SaveVertexToolsConfig(data);
                    
                    return result;
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"处理顶点工具失败: {ex.Message}", ex);
                    InfoBox.ShowInfo($"处理失败: {ex.Message}");
                    return null;
                }
            });
        }
        
        /// <summary>
        /// 处理顶点工具的核心逻辑
        /// </summary>
        private static JToken HandleVertexTools(JToken payload)
        {
            try
            {
                // Each missing key falls back to the same value GetDefaultVertexToolsSettings
                // holds (shape, split, triangle, radial), so an empty payload runs the triangle
                // subdivision.
                var alignmentType = payload["alignmentType"]?.ToString() ?? "shape";
                // Fetched from the shared STA handler, the same source each editor below uses for
                // its own app variable.
                var app = PptStaHandler.Instance.GetApplication();
                if (app == null)
                {
                    throw new InvalidOperationException("PowerPoint 应用程序未初始化");
                }
                // The selection and slide are read once, when the queued work starts rather than
                // when the page sent the message, and passed down. The connectors and the polyline
                // tool draw on this slide.
                var sel = app.ActiveWindow.Selection;
                var currentSlide = (Slide)app.ActiveWindow.View.Slide;
                
                if (alignmentType == "shape")
                {
                    var shapeType = payload["shapeType"]?.ToString() ?? "split";
                    
                    if (shapeType == "split")
                    {
                        var splitType = payload["splitType"]?.ToString() ?? "triangle";
                        if (splitType == "triangle")
                        {
                            return HandleTriangleDivision(sel);
                        }
                        else if (splitType == "rectangle")
                        {
                            return HandleRectangleDivision(sel);
                        }
                        else if (splitType == "trapezoid")
                        {
                            return HandleTrapezoidDivision(sel);
                        }
                    }
                    else if (shapeType == "curve")
                    {
                        return HandleCurveFlatten(sel);
                    }
                    else if (shapeType == "polyline")
                    {
                        // Only the polyline tool receives the payload again, for its angle,
                        // length, mode and direction.
                        return HandlePolyline(sel, currentSlide, payload);
                    }
                }
                else if (alignmentType == "connection")
                {
                    var connectionType = payload["connectionType"]?.ToString() ?? "radial";
                    
                    if (connectionType == "radial")
                    {
                        return HandleRadialConnection(sel, currentSlide);
                    }
                    else if (connectionType == "nearest")
                    {
                        return HandleNearestConnection(sel, currentSlide);
                    }
                    else if (connectionType == "combine")
                    {
                        return HandleCombineConnection(sel, currentSlide);
                    }
                }
                
                // Reached for any key value that matches no branch, e.g. splitType "hexagon" or
                // connectionType "grid". The page gets a failure object, but no InfoBox is shown.
                return JToken.FromObject(new { success = false, error = "未实现的功能" });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行顶点工具失败", ex);
                InfoBox.ShowInfo($"执行失败: {ex.Message}");
                return JToken.FromObject(new { success = false, error = ex.Message });
            }
        }
        
        /// <summary>
        /// 处理三角分形
        /// </summary>
        private static JToken HandleTriangleDivision(Selection sel)
        {
            try
            {
                var app = PptStaHandler.Instance.GetApplication();
                
                // 检查选择类型
                if (sel.Type != PpSelectionType.ppSelectionShapes)
                {
                    InfoBox.ShowInfo("请先选中矢量形状");
                    return JToken.FromObject(new { success = false, error = "请先选中矢量形状" });
                }

                // TryGetShapeRange can still fail after the type check passes. That case returns
                // failure without an InfoBox, unlike the type check above.
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var shapes))
                {
                    return JToken.FromObject(new { success = false, error = "无法读取当前图形选区，请重新选择图形后再试" });
                }
                // Shapes are handled one at a time. An exception inside one is logged and that
                // shape skipped, so successCount counts only the shapes whose edge loop finished.
                var shapeCount = shapes.Count;
                int successCount = 0;

                // The shape range is indexed from 1, as Office collections are.
                for (int i = 1; i <= shapeCount; i++)
                {
                    var shape = shapes[i];
                    try
                    {
                        // 确保形状是可编辑的
                        if (shape.Type != MsoShapeType.msoFreeform)
                        {
                            // For a shape that is not a freeform, a corner node is inserted after
                            // node 1, and node 2 (the node just added) is deleted at once. The
                            // node list is left as it was before the loop reads it.
                            shape.Nodes.Insert(1, MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingCorner, 0, 0, 0, 0, 0, 0);
                            shape.Nodes.Delete(2);
                        }

                        var pointCount = shape.Nodes.Count;
                        // sqrt(12) ≈ 3.464. Dividing an edge length L by it gives L·√3/6, the
                        // height of an equilateral triangle with side L/3, the middle third of the
                        // edge.
                        float constant = (float)Math.Sqrt(12);
                        // Each pass replaces the edge from node j to node j+1 with four edges by
                        // inserting three nodes after j. The old end node moves from j+1 to j+4,
                        // so j += 4 lands on it, and pointCount += 3 keeps the bound in step with
                        // the grown list. Example: a 4-node shape runs with j = 1, 5, 9 against
                        // bounds 4, 7, 10 and ends with 13 nodes.
                        for (int j = 1; j < pointCount; pointCount += 3, j += 4)
                        {
                            // The edge is made straight first, so its two end points describe the
                            // segment being replaced.
                            shape.Nodes.SetSegmentType(j + 1, MsoSegmentType.msoSegmentLine);
                            
                            // Points comes back as a one-row array indexed from 1: [1,1] is x and
                            // [1,2] is y.
                            var x1 = ((float[,])shape.Nodes[j].Points)[1, 1];
                            var y1 = ((float[,])shape.Nodes[j].Points)[1, 2];
                            var x4 = ((float[,])shape.Nodes[j + 1].Points)[1, 1];
                            var y4 = ((float[,])shape.Nodes[j + 1].Points)[1, 2];
                            // dx and dy give the edge direction. xm and ym give its midpoint, from
                            // which the apex is pushed out.
                            var dx = x4 - x1;
                            var dy = y4 - y1;
                            var xm = (x4 + x1) / 2;
                            var ym = (y4 + y1) / 2;

                            // 插入中间点
                            shape.Nodes.Insert(j, MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingCorner,
                                x1 + 2 * dx / 3, y1 + 2 * dy / 3, 0, 0, 0, 0);

                            // The apex offset is the edge vector turned a quarter and scaled by
                            // 1/√12, so |dy| feeds x and |dx| feeds y. The branches pick the signs
                            // so the apex lies on the left of the edge's direction as seen on the
                            // slide, whose y grows downward. Example: edge (0,0)→(30,0) takes the
                            // first inner branch and gives apex (15, −8.66), above the edge.
                            var xValue = (Math.Abs(dy) / constant);
                            var yValue = (Math.Abs(dx) / constant);
                            
                            if (x4 >= x1)
                            {
                                if (y4 <= y1)
                                {
                                    xValue = xm - xValue;
                                    yValue = ym - yValue;
                                }
                                else
                                {
                                    xValue = xm + xValue;
                                    yValue = ym - yValue;
                                }
                            }
                            else
                            {
                                if (y4 <= y1)
                                {
                                    xValue = xm - xValue;
                                    yValue = ym + yValue;
                                }
                                else
                                {
                                    xValue = xm + xValue;
                                    yValue = ym + yValue;
                                }
                            }

                            // Each Insert at j places its node directly after node j, so the nodes
                            // end up in reverse insertion order. The 2/3 point went in first, then
                            // this apex, then the 1/3 point, giving: j, 1/3 point, apex, 2/3
                            // point, old end.
                            shape.Nodes.Insert(j, MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingCorner,
                                xValue, yValue, 0, 0, 0, 0);

                            shape.Nodes.Insert(j, MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingCorner,
                                x1 + dx / 3, y1 + dy / 3, 0, 0, 0, 0);
                        }
                        
                        // A shape counts as done only when every edge was rewritten without an
                        // exception. An exception part way through leaves the edges already
                        // rewritten in place.
                        successCount++;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"处理形状 {i} 失败: {ex.Message}", ex);
                    }
                }

                // The result carries only the number of shapes done. Shapes that failed appear
                // only in the log.
                if (successCount > 0)
                {
                    InfoBox.ShowInfo($"成功处理 {successCount} 个形状");
                    return JToken.FromObject(new { success = true, count = successCount });
                }
                else
                {
                    InfoBox.ShowInfo("没有成功处理任何形状");
                    return JToken.FromObject(new { success = false, error = "没有成功处理任何形状" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行三角分形失败", ex);
                InfoBox.ShowInfo($"执行失败: {ex.Message}");
                return JToken.FromObject(new { success = false, error = ex.Message });
            }
        }
        
        /// <summary>
        /// 处理矩形分形
        /// </summary>
        private static JToken HandleRectangleDivision(Selection sel)
        {
            try
            {
                var app = PptStaHandler.Instance.GetApplication();
                
                if (sel.Type != PpSelectionType.ppSelectionShapes)
                {
                    InfoBox.ShowInfo("请先选中矢量形状");
                    return JToken.FromObject(new { success = false, error = "请先选中矢量形状" });
                }

                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var shapes))
                {
                    return JToken.FromObject(new { success = false, error = "无法读取当前图形选区，请重新选择图形后再试" });
                }
                var shapeCount = shapes.Count;
                int successCount = 0;

                for (int i = 1; i <= shapeCount; i++)
                {
                    var shape = shapes[i];
                    try
                    {
                        if (shape.Type != MsoShapeType.msoFreeform)
                        {
                            shape.Nodes.Insert(1, MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingCorner, 0, 0, 0, 0, 0, 0);
                            shape.Nodes.Delete(2);
                        }

                        var pointCount = shape.Nodes.Count;
                        // Four nodes are inserted per edge, so the end node moves from j+1 to j+5
                        // and the bound grows by 4. Example: a 3-node shape runs with j = 1, 6
                        // against bounds 3, 7 and ends with 11 nodes.
                        for (int j = 1; j < pointCount; pointCount += 4, j += 5)
                        {
                            shape.Nodes.SetSegmentType(j + 1, MsoSegmentType.msoSegmentLine);
                            
                            var x1 = ((float[,])shape.Nodes[j].Points)[1, 1];
                            var y1 = ((float[,])shape.Nodes[j].Points)[1, 2];
                            var x2 = ((float[,])shape.Nodes[j + 1].Points)[1, 1];
                            var y2 = ((float[,])shape.Nodes[j + 1].Points)[1, 2];
                            var x = x2 - x1;
                            var y = y2 - y1;
                            // x56,y56 is the point one third along the edge from node j, and
                            // x34,y34 the point two thirds along.
                            var x34 = (2 * x2 + x1) / 3;
                            var y34 = (2 * y2 + y1) / 3;
                            var x56 = (2 * x1 + x2) / 3;
                            var y56 = (2 * y1 + y2) / 3;
                            // Both raised corners are pushed out by a third of the edge length,
                            // along the edge turned a quarter, so the middle third becomes a
                            // square bump. x3,y3 sits over the 2/3 point and x5,y5 over the 1/3
                            // point, with the same sign table as the triangle case.
                            var x3 = Math.Abs(y) / 3;
                            var y3 = Math.Abs(x) / 3;
                            var x5 = Math.Abs(y) / 3;
                            var y5 = Math.Abs(x) / 3;

                            // Example: edge (0,0)→(30,0) takes the first inner branch, with x56 =
                            // 10, x34 = 20 and an offset of 10, giving raised corners (10,−10) and
                            // (20,−10).
                            if (x2 >= x1)
                            {
                                if (y2 <= y1)
                                {
                                    x3 = x34 - x3;
                                    y3 = y34 - y3;
                                    x5 = x56 - x5;
                                    y5 = y56 - y5;
                                }
                                else
                                {
                                    x3 = x34 + x3;
                                    y3 = y34 - y3;
                                    x5 = x56 + x5;
                                    y5 = y56 - y5;
                                }
                            }
                            else
                            {
                                if (y2 <= y1)
                                {
                                    x3 = x34 - x3;
                                    y3 = y34 + y3;
                                    x5 = x56 - x5;
                                    y5 = y56 + y5;
                                }
                                else
                                {
                                    x3 = x34 + x3;
                                    y3 = y34 + y3;
                                    x5 = x56 + x5;
                                    y5 = y56 + y5;
                                }
                            }

                            // Inserted after j in reverse, so the final order is: j, 1/3 point,
                            // its raised corner, the 2/3 raised corner, 2/3 point, old end.
                            shape.Nodes.Insert(j, MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingCorner, x34, y34, 0, 0, 0, 0);
                            shape.Nodes.Insert(j, MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingCorner, x3, y3, 0, 0, 0, 0);
                            shape.Nodes.Insert(j, MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingCorner, x5, y5, 0, 0, 0, 0);
                            shape.Nodes.Insert(j, MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingCorner, x56, y56, 0, 0, 0, 0);
                        }
                        
                        successCount++;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"处理形状 {i} 失败: {ex.Message}", ex);
                    }
                }

                if (successCount > 0)
                {
                    InfoBox.ShowInfo($"成功处理 {successCount} 个形状");
                    return JToken.FromObject(new { success = true, count = successCount });
                }
                else
                {
                    InfoBox.ShowInfo("没有成功处理任何形状");
                    return JToken.FromObject(new { success = false, error = "没有成功处理任何形状" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行矩形分形失败", ex);
                InfoBox.ShowInfo($"执行失败: {ex.Message}");
                return JToken.FromObject(new { success = false, error = ex.Message });
            }
        }
        
        /// <summary>
        /// 处理梯形分形
        /// </summary>
        private static JToken HandleTrapezoidDivision(Selection sel)
        {
            try
            {
                var app = PptStaHandler.Instance.GetApplication();
                
                if (sel.Type != PpSelectionType.ppSelectionShapes)
                {
                    InfoBox.ShowInfo("请先选中矢量形状");
                    return JToken.FromObject(new { success = false, error = "请先选中矢量形状" });
                }

                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var shapes))
                {
                    return JToken.FromObject(new { success = false, error = "无法读取当前图形选区，请重新选择图形后再试" });
                }
                var shapeCount = shapes.Count;
                int successCount = 0;

                for (int i = 1; i <= shapeCount; i++)
                {
                    var shape = shapes[i];
                    try
                    {
                        if (shape.Type != MsoShapeType.msoFreeform)
                        {
                            shape.Nodes.Insert(1, MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingCorner, 0, 0, 0, 0, 0, 0);
                            shape.Nodes.Delete(2);
                        }

                        var pointCount = shape.Nodes.Count;
                        float constant = (float)Math.Sqrt(12);
                        // Same stepping as the rectangle: four nodes per edge, with j += 5 and the
                        // bound growing by 4.
                        for (int j = 1; j < pointCount; pointCount += 4, j += 5)
                        {
                            shape.Nodes.SetSegmentType(j + 1, MsoSegmentType.msoSegmentLine);
                            
                            var x1 = ((float[,])shape.Nodes[j].Points)[1, 1];
                            var y1 = ((float[,])shape.Nodes[j].Points)[1, 2];
                            var x2 = ((float[,])shape.Nodes[j + 1].Points)[1, 1];
                            var y2 = ((float[,])shape.Nodes[j + 1].Points)[1, 2];
                            var x = x2 - x1;
                            var y = y2 - y1;
                            // Base points at 1/3 and 2/3 of the edge. The raised corners are
                            // pushed out from these by L/√12, about 0.289·L, using the same sign
                            // table as the other subdivisions.
                            var x23 = (2 * x2 + x1) / 3;
                            var y23 = (2 * y2 + y1) / 3;
                            var x13 = (x2 + 2 * x1) / 3;
                            var y13 = (y2 + 2 * y1) / 3;
                            var x4 = Math.Abs(y) / constant;
                            var y4 = Math.Abs(x) / constant;
                            var x5 = Math.Abs(y) / constant;
                            var y5 = Math.Abs(x) / constant;

                            if (x2 >= x1)
                            {
                                if (y2 <= y1)
                                {
                                    x4 = x23 - x4;
                                    y4 = y23 - y4;
                                    x5 = x13 - x5;
                                    y5 = y13 - y5;
                                }
                                else
                                {
                                    x4 = x23 + x4;
                                    y4 = y23 - y4;
                                    x5 = x13 + x5;
                                    y5 = y13 - y5;
                                }
                            }
                            else
                            {
                                if (y2 <= y1)
                                {
                                    x4 = x23 - x4;
                                    y4 = y23 + y4;
                                    x5 = x13 - x5;
                                    y5 = y13 + y5;
                                }
                                else
                                {
                                    x4 = x23 + x4;
                                    y4 = y23 + y4;
                                    x5 = x13 + x5;
                                    y5 = y13 + y5;
                                }
                            }

                            // The outer base points sit at 5/6 and 1/6 of the edge. Example: edge
                            // (0,0)→(60,0) becomes (10,0), (20,−17.32), (40,−17.32), (50,0), then
                            // (60,0). That is three sides of length 20 over a base span of 40.
                            shape.Nodes.Insert(j, MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingCorner,
                                (5 * x2 + x1) / 6, (5 * y2 + y1) / 6, 0, 0, 0, 0);
                            shape.Nodes.Insert(j, MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingCorner, x4, y4, 0, 0, 0, 0);
                            shape.Nodes.Insert(j, MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingCorner, x5, y5, 0, 0, 0, 0);
                            shape.Nodes.Insert(j, MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingCorner,
                                (x2 + 5 * x1) / 6, (y2 + 5 * y1) / 6, 0, 0, 0, 0);
                        }
                        
                        successCount++;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"处理形状 {i} 失败: {ex.Message}", ex);
                    }
                }

                if (successCount > 0)
                {
                    InfoBox.ShowInfo($"成功处理 {successCount} 个形状");
                    return JToken.FromObject(new { success = true, count = successCount });
                }
                else
                {
                    InfoBox.ShowInfo("没有成功处理任何形状");
                    return JToken.FromObject(new { success = false, error = "没有成功处理任何形状" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行梯形分形失败", ex);
                InfoBox.ShowInfo($"执行失败: {ex.Message}");
                return JToken.FromObject(new { success = false, error = ex.Message });
            }
        }
        
        /// <summary>
        /// 处理曲线扁平
        /// </summary>
        private static JToken HandleCurveFlatten(Selection sel)
        {
            try
            {
                var app = PptStaHandler.Instance.GetApplication();
                
                if (sel.Type != PpSelectionType.ppSelectionShapes)
                {
                    InfoBox.ShowInfo("请先选中矢量形状");
                    return JToken.FromObject(new { success = false, error = "请先选中矢量形状" });
                }

                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var shapes))
                {
                    return JToken.FromObject(new { success = false, error = "无法读取当前图形选区，请重新选择图形后再试" });
                }
                var shapeCount = shapes.Count;
                int successCount = 0;

                for (int i = 1; i <= shapeCount; i++)
                {
                    var shape = shapes[i];
                    try
                    {
                        // 确保形状是可编辑的
                        if (shape.Type != MsoShapeType.msoFreeform)
                        {
                            shape.Nodes.Insert(1, MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingCorner, 0, 0, 0, 0, 0, 0);
                            shape.Nodes.Delete(2);
                        }

                        int pointCount;
                        // For a group, every child is straightened first, with nodes read and
                        // moved through GroupItems. The pass over the shape's own nodes below
                        // still runs afterwards.
                        if (shape.Type == MsoShapeType.msoGroup)
                        {
                            int groupCount = shape.GroupItems.Count;
                            for (int l = 1; l <= groupCount; l++)
                            {
                                var elem = shape.GroupItems[l];
                                int childPointCount = elem.Nodes.Count;
                                // Within a child, each node j+1 whose x is within 10 points of
                                // node j's x is moved to node j's x, keeping its own y. The moved
                                // x is read again on the next pass, so a run of nearly vertical
                                // steps snaps to one column. Example: (100,50), (106,80), (98,120)
                                // become (100,50), (100,80), (100,120).
                                for (int j = 1; j < childPointCount; j++)
                                {
                                    var x1 = ((float[,])elem.Nodes[j].Points)[1, 1];
                                    var y1 = ((float[,])elem.Nodes[j].Points)[1, 2];
                                    var x2 = ((float[,])elem.Nodes[j + 1].Points)[1, 1];
                                    var y2 = ((float[,])elem.Nodes[j + 1].Points)[1, 2];
                                    if (Math.Abs(x1 - x2) < 10)
                                    {
                                        elem.Nodes.SetPosition(j + 1, x1, y2);
                                    }
                                }
                            }
                        }
                        
                        // pointCount is read after the group pass. This loop neither inserts nor
                        // deletes nodes, so the count stays valid throughout.
                        pointCount = shape.Nodes.Count;
                        for (int j = 1; j < pointCount; j++)
                        {
                            // Unlike the group pass, each segment here is also made straight
                            // before its test. The 10-point threshold and the snap to the previous
                            // node's x are the same.
                            shape.Nodes.SetSegmentType(j + 1, MsoSegmentType.msoSegmentLine);
                            
                            var x1 = ((float[,])shape.Nodes[j].Points)[1, 1];
                            var y1 = ((float[,])shape.Nodes[j].Points)[1, 2];
                            var x2 = ((float[,])shape.Nodes[j + 1].Points)[1, 1];
                            var y2 = ((float[,])shape.Nodes[j + 1].Points)[1, 2];
                            if (Math.Abs(x1 - x2) < 10)
                            {
                                shape.Nodes.SetPosition(j + 1, x1, y2);
                            }
                        }
                        
                        // A shape is counted once its straightening finishes, whether or not any
                        // node actually moved.
                        successCount++;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"处理形状 {i} 失败: {ex.Message}", ex);
                    }
                }

                if (successCount > 0)
                {
                    InfoBox.ShowInfo($"成功处理 {successCount} 个形状");
                    return JToken.FromObject(new { success = true, count = successCount });
                }
                else
                {
                    InfoBox.ShowInfo("没有成功处理任何形状");
                    return JToken.FromObject(new { success = false, error = "没有成功处理任何形状" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行曲线扁平失败", ex);
                InfoBox.ShowInfo($"执行失败: {ex.Message}");
                return JToken.FromObject(new { success = false, error = ex.Message });
            }
        }
        
        /// <summary>
        /// 处理辐射连线
        /// </summary>
        private static JToken HandleRadialConnection(Selection sel, Slide slide)
        {
            try
            {
                var app = PptStaHandler.Instance.GetApplication();
                
                if (sel.Type != PpSelectionType.ppSelectionShapes)
                {
                    InfoBox.ShowInfo("请先选择图形");
                    return JToken.FromObject(new { success = false, error = "请先选择图形" });
                }

                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var shapes))
                {
                    return JToken.FromObject(new { success = false, error = "无法读取当前图形选区，请重新选择图形后再试" });
                }
                var shapeCount = shapes.Count;

                // At least two shapes are needed: a hub and one target. With one shape selected,
                // this returns before any line is drawn.
                if (shapeCount < 2)
                {
                    InfoBox.ShowInfo("请选中2个以上图形");
                    return JToken.FromObject(new { success = false, error = "请选中2个以上图形" });
                }
                
                // The last shape of the range is the hub. Lines run from its centre to the centre
                // of each other shape, so n selected shapes give n−1 lines. A centre is Left +
                // Width/2, Top + Height/2, the middle of the bounding box.
                var baseShape = shapes[shapeCount];
                float bx = baseShape.Left + baseShape.Width / 2;
                float by = baseShape.Top + baseShape.Height / 2;

                // The z-order positions of every selected shape, hub included, are kept so the
                // lines can later be placed under the lowest of them.
                List<int> zorder = new List<int>();
                for (int j = 1; j <= shapeCount; j++)
                {
                    zorder.Add(shapes[j].ZOrderPosition);
                }

                var lineNames = new string[shapeCount - 1];
                
                for (int i = 1; i < shapeCount; i++)
                {
                    var targetShape = shapes[i];
                    float tx = targetShape.Left + targetShape.Width / 2;
                    float ty = targetShape.Top + targetShape.Height / 2;
                    
                    // The line's colour follows the target: a solid fill gives its fore colour,
                    // and a gradient gives its first stop. Any other fill leaves the line's
                    // default colour.
                    var newLine = slide.Shapes.AddLine(bx, by, tx, ty);

                    // 设置线条颜色
                    if (targetShape.Fill.Type == MsoFillType.msoFillSolid)
                    {
                        newLine.Line.ForeColor.RGB = targetShape.Fill.ForeColor.RGB;
                    }
                    else if (targetShape.Fill.Type == MsoFillType.msoFillGradient && 
                             targetShape.Fill.GradientStops.Count > 0)
                    {
                        newLine.Line.ForeColor.RGB = targetShape.Fill.GradientStops[1].Color.RGB;
                    }
                    // Names are collected so the new lines can be fetched together through
                    // Shapes.Range.
                    lineNames[i - 1] = newLine.Name;
                }

                // 组合线条
                if (shapeCount - 1 > 1)
                {
                    // Two or more lines are grouped, and the group is sent backward one step at a
                    // time. zoffset is the gap between the group's position and the lowest
                    // selected position, so the group ends at that position, just under the lowest
                    // selected shape. Example: shapes at 2, 3 and 5 with the new group at 6 give
                    // zoffset 4, and the group ends at 2.
                    var groupedLines = slide.Shapes.Range(lineNames).Group();
                    int zoffset = groupedLines.ZOrderPosition - zorder.Min();
                    for (int n = 0; n < zoffset; n++)
                    {
                        groupedLines.ZOrder(MsoZOrderCmd.msoSendBackward);
                    }
                }
                else if (shapeCount - 1 == 1)
                {
                    // A single line is not grouped. It is looked up by name and lowered the same
                    // way.
                    var singleLine = slide.Shapes[lineNames[0]];
                    int zoffset = singleLine.ZOrderPosition - zorder.Min();
                    for (int n = 0; n < zoffset; n++)
                    {
                        singleLine.ZOrder(MsoZOrderCmd.msoSendBackward);
                    }
                }
                
                InfoBox.ShowInfo($"成功创建 {shapeCount - 1} 条辐射连线");
                return JToken.FromObject(new { success = true, count = shapeCount - 1 });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行辐射连线失败", ex);
                InfoBox.ShowInfo($"执行失败: {ex.Message}");
                return JToken.FromObject(new { success = false, error = ex.Message });
            }
        }
        
        /// <summary>
        /// 处理就近连线
        /// </summary>
        private static JToken HandleNearestConnection(Selection sel, Slide slide)
        {
            try
            {
                var app = PptStaHandler.Instance.GetApplication();
                
                if (sel.Type != PpSelectionType.ppSelectionShapes)
                {
                    InfoBox.ShowInfo("请先选择图形");
                    return JToken.FromObject(new { success = false, error = "请先选择图形" });
                }

                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var shapes))
                {
                    return JToken.FromObject(new { success = false, error = "无法读取当前图形选区，请重新选择图形后再试" });
                }
                var shapeCount = shapes.Count;

                if (shapeCount < 2)
                {
                    InfoBox.ShowInfo("请选中2个以上图形");
                    return JToken.FromObject(new { success = false, error = "请选中2个以上图形" });
                }
                
                // numname holds the suffixed names of shapes that may still be a target; each
                // reference is removed once its line is drawn. oldnumname and newnumname pair each
                // original name with its suffixed form for the restore at the end.
                List<string> numname = new List<string>();
                List<int> zorder = new List<int>();
                List<string> newnumname = new List<string>();
                List<string> oldnumname = new List<string>();
                
                var lineNames = new string[shapeCount - 1];

                // 重命名原图形
                for (int i = 1; i <= shapeCount; i++)
                {
                    oldnumname.Add(shapes[i].Name);
                    // Appending _i (the shape's 1-based index in the range) makes shapes that
                    // share a name differ in the name checks below. The original names are put
                    // back after the lines are grouped.
                    shapes[i].Name = shapes[i].Name + "_" + i.ToString();
                    newnumname.Add(shapes[i].Name);
                    numname.Add(shapes[i].Name);
                    zorder.Add(shapes[i].ZOrderPosition);
                }
                
                // 寻找最近点
                List<int> shortest = new List<int>();
                // The chain starts at the first shape of the range. shortest lists the 1-based
                // indices in the order they are visited.
                shortest.Add(1);
                
                // Greedy nearest-neighbour walk: each of the n−1 passes draws one line from the
                // last visited shape to the closest shape not yet used as a reference. Example:
                // centres A(0,0), B(100,0), C(30,0) with A first. The first pass picks C (squared
                // distance 900 against 10000), and the second links C to B (4900).
                for (int i = 1; i < shapeCount; i++)
                {
                    var referenceShape = shapes[shortest[i - 1]];
                    float rx = referenceShape.Left + referenceShape.Width / 2;
                    float ry = referenceShape.Top + referenceShape.Height / 2;
                    
                    // allcenter has one row per shape in range order: [index, squared distance,
                    // centre x, centre y]. Rows for the reference and retired shapes stay all
                    // zero, and x counts them.
                    float[,] allcenter = new float[shapeCount, 4];
                    int x = 0;
                    
                    for (int j = 1; j <= shapeCount; j++)
                    {
                        if (numname.Contains(shapes[j].Name) && shapes[j].Name != shapes[shortest[i - 1]].Name)
                        {
                            float tx = shapes[j].Left + shapes[j].Width / 2;
                            float ty = shapes[j].Top + shapes[j].Height / 2;
                            // Squared distance ranks candidates the same as true distance, so no
                            // square root is taken.
                            float distance = (float)(Math.Pow(tx - rx, 2) + Math.Pow(ty - ry, 2));
                            
                            allcenter[j - 1, 0] = j;
                            allcenter[j - 1, 1] = distance;
                            allcenter[j - 1, 2] = tx;
                            allcenter[j - 1, 3] = ty;
                        }
                        else
                        {
                            x++;
                        }
                    }
                    
                    // 删除空值
                    float[,] newallcenter = new float[shapeCount - x, 4];
                    // Compaction treats a zero first column as an empty row, which works because
                    // real rows hold 1-based indices. newallcenter therefore has shapeCount − x
                    // rows with no gaps.
                    int y = 0;
                    for (int k = 0; k < shapeCount; k++)
                    {
                        if (allcenter[k, 0] == 0)
                        {
                            y++;
                        }
                        else
                        {
                            newallcenter[k - y, 0] = allcenter[k, 0];
                            newallcenter[k - y, 1] = allcenter[k, 1];
                            newallcenter[k - y, 2] = allcenter[k, 2];
                            newallcenter[k - y, 3] = allcenter[k, 3];
                        }
                    }
                    
                    // 找最近点
                    float gw = newallcenter[0, 0];
                    float gh = newallcenter[0, 1];
                    float gx = newallcenter[0, 2];
                    float gy = newallcenter[0, 3];
                    
                    // A linear scan for the smallest distance. Because of >=, a tie goes to the
                    // later row, the shape further down the range.
                    if ((newallcenter.Length / 4) >= 2)
                    {
                        for (int m = 1; m < (newallcenter.Length / 4); m++)
                        {
                            if (gh >= newallcenter[m, 1])
                            {
                                gw = newallcenter[m, 0];
                                gh = newallcenter[m, 1];
                                gx = newallcenter[m, 2];
                                gy = newallcenter[m, 3];
                            }
                        }
                    }
                    
                    // The chosen index, stored as a float, is cast back and becomes the next
                    // reference.
                    shortest.Add((int)gw);
                    var newLine = slide.Shapes.AddLine(rx, ry, gx, gy);

                    // Here the line colour follows the reference shape rather than the target,
                    // with the same solid and gradient rules as the radial tool.
                    if (referenceShape.Fill.Type == MsoFillType.msoFillSolid)
                    {
                        newLine.Line.ForeColor.RGB = referenceShape.Fill.ForeColor.RGB;
                    }
                    else if (referenceShape.Fill.Type == MsoFillType.msoFillGradient && 
                             referenceShape.Fill.GradientStops.Count > 0)
                    {
                        newLine.Line.ForeColor.RGB = referenceShape.Fill.GradientStops[1].Color.RGB;
                    }
                    lineNames[i - 1] = newLine.Name;

                    // Retiring the reference after its line keeps it out of every later candidate
                    // list. The shape just chosen stays in numname until it becomes the reference
                    // in turn.
                    numname.Remove(referenceShape.Name);
                }

                // 组合线条
                if (shapeCount - 1 > 1)
                {
                    // Grouping and lowering work as in HandleRadialConnection: the lines end
                    // directly under the lowest selected shape.
                    var groupedLines = slide.Shapes.Range(lineNames).Group();
                    int zoffset = groupedLines.ZOrderPosition - zorder.Min();
                    for (int o = 0; o < zoffset; o++)
                    {
                        groupedLines.ZOrder(MsoZOrderCmd.msoSendBackward);
                    }
                }
                else if (shapeCount - 1 == 1)
                {
                    var singleLine = slide.Shapes[lineNames[0]];
                    int zoffset = singleLine.ZOrderPosition - zorder.Min();
                    for (int o = 0; o < zoffset; o++)
                    {
                        singleLine.ZOrder(MsoZOrderCmd.msoSendBackward);
                    }
                }
                
                // Names are restored by looking up each suffixed name on the slide, in range
                // order.
                for (int p = 0; p < oldnumname.Count; p++)
                {
                    slide.Shapes[newnumname[p]].Name = oldnumname[p];
                }
                
                InfoBox.ShowInfo($"成功创建 {shapeCount - 1} 条就近连线");
                return JToken.FromObject(new { success = true, count = shapeCount - 1 });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行就近连线失败", ex);
                InfoBox.ShowInfo($"执行失败: {ex.Message}");
                return JToken.FromObject(new { success = false, error = ex.Message });
            }
        }

        /// <summary>
        /// 处理组合连线
        /// </summary>
        private static JToken HandleCombineConnection(Selection sel, Slide slide)
        {
            try
            {
                var app = PptStaHandler.Instance.GetApplication();

                // Unlike the other editors, this one also checks for a null selection, and it
                // gives a selection of fewer than two shapes the same message.
                if (sel == null || sel.Type != PpSelectionType.ppSelectionShapes)
                {
                    InfoBox.ShowInfo("请先选中至少两个组合");
                    return JToken.FromObject(new { success = false, error = "请先选中至少两个组合" });
                }

                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var shapes) || shapes.Count < 2)
                {
                    InfoBox.ShowInfo("请先选中至少两个组合");
                    return JToken.FromObject(new { success = false, error = "请先选中至少两个组合" });
                }

                // errorCount counts neighbouring pairs in which either shape is not a group.
                int errorCount = 0;
                // Pairs are neighbours in range order (1–2, 2–3 and so on), so three groups give
                // two sets of lines and the middle group is linked on both sides.
                for (int i = 1; i < shapes.Count; i++)
                {
                    Shape shape1 = shapes[i];
                    Shape shape2 = shapes[i + 1];
                    
                    // Such a pair is skipped, but later pairs still get their lines, and those
                    // lines stay on the slide even though the result below reports failure.
                    if (shape1.Type != MsoShapeType.msoGroup || shape2.Type != MsoShapeType.msoGroup)
                    {
                        // 跳过非组合元素
                        errorCount++;
                        continue;
                    }
                    
                    if (shape1.Type == MsoShapeType.msoGroup && shape2.Type == MsoShapeType.msoGroup)
                    {
                        // Each child row is [centre x, centre y, colour]. The colour is an RGB
                        // integer held in a float. A float represents every integer up to 2^24
                        // exactly, so a 24-bit RGB value survives the cast back to int when the
                        // line is coloured.
                        var shape1Data = new float[shape1.GroupItems.Count, 3];
                        for (int j = 1; j <= shape1.GroupItems.Count; j++)
                        {
                            var item = shape1.GroupItems[j];
                            shape1Data[j - 1, 0] = item.Left + item.Width / 2;
                            shape1Data[j - 1, 1] = item.Top + item.Height / 2;
                            
                            if (item.Fill.Type == MsoFillType.msoFillSolid)
                            {
                                shape1Data[j - 1, 2] = item.Fill.ForeColor.RGB;
                            }
                            else if (item.Fill.Type == MsoFillType.msoFillGradient && 
                                     item.Fill.GradientStops.Count > 0)
                            {
                                shape1Data[j - 1, 2] = item.Fill.GradientStops[1].Color.RGB;
                            }
                            else
                            {
                                // A child with neither a solid nor a gradient fill gets colour 0,
                                // which draws its line black.
                                shape1Data[j - 1, 2] = 0;
                            }
                        }
                        
                        var shape2Data = new float[shape2.GroupItems.Count, 3];
                        for (int j = 1; j <= shape2.GroupItems.Count; j++)
                        {
                            var item = shape2.GroupItems[j];
                            shape2Data[j - 1, 0] = item.Left + item.Width / 2;
                            shape2Data[j - 1, 1] = item.Top + item.Height / 2;
                            
                            if (item.Fill.Type == MsoFillType.msoFillSolid)
                            {
                                shape2Data[j - 1, 2] = item.Fill.ForeColor.RGB;
                            }
                            else if (item.Fill.Type == MsoFillType.msoFillGradient && 
                                     item.Fill.GradientStops.Count > 0)
                            {
                                shape2Data[j - 1, 2] = item.Fill.GradientStops[1].Color.RGB;
                            }
                            else
                            {
                                shape2Data[j - 1, 2] = 0;
                            }
                        }
                        
                        var tempShapes = new List<string>();
                        Shape newLine = null;

                        // Children are paired by position (child k of one group with child k of
                        // the other) for as many as the smaller group has, and Length / 3 is the
                        // row count. The colour comes from the smaller group's child, or from the
                        // first group when the counts are equal.
                        if (shape1Data.Length / 3 <= shape2Data.Length / 3)
                        {
                            for (int j = 0; j < shape1Data.Length / 3; j++)
                            {
                                newLine = slide.Shapes.AddLine(
                                    shape1Data[j, 0], shape1Data[j, 1],
                                    shape2Data[j, 0], shape2Data[j, 1]);
                                newLine.Line.ForeColor.RGB = (int)shape1Data[j, 2];
                                tempShapes.Add(newLine.Name);
                            }
                        }
                        else
                        {
                            for (int j = 0; j < shape2Data.Length / 3; j++)
                            {
                                newLine = slide.Shapes.AddLine(
                                    shape1Data[j, 0], shape1Data[j, 1],
                                    shape2Data[j, 0], shape2Data[j, 1]);
                                newLine.Line.ForeColor.RGB = (int)shape2Data[j, 2];
                                tempShapes.Add(newLine.Name);
                            }
                        }

                        if (tempShapes.Count > 0)
                        {
                            // The lines of each pair become their own group, so three selected
                            // groups leave two line groups. No z-order change is made here.
                            slide.Shapes.Range(tempShapes.ToArray()).Group();
                        }
                    }
                }
                
                // Failure is reported if any pair was skipped, even when other pairs produced
                // lines.
                if (errorCount != 0)
                {
                    InfoBox.ShowInfo("连线出错，所选的图形必须都是组合");
                    return JToken.FromObject(new { success = false, error = "连线出错，所选的图形必须都是组合" });
                }
                
                InfoBox.ShowInfo("组合连线创建成功");
                return JToken.FromObject(new { success = true });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行组合连线失败", ex);
                InfoBox.ShowInfo($"执行失败: {ex.Message}");
                return JToken.FromObject(new { success = false, error = ex.Message });
            }
        }
        
        /// <summary>
        /// 处理折线
        /// </summary>
        private static JToken HandlePolyline(Selection sel, Slide slide, JToken payload)
        {
            try
            {
                var app = PptStaHandler.Instance.GetApplication();
                
                // 检查参数
                double angle = payload["angle"]?.Value<double>() ?? 30;
                // angle is in degrees (default 30) and length in centimetres (default 2). Mode 1
                // steps along an absolute direction; mode 2 turns left or right from the last
                // segment when a shape is selected.
                double length = payload["length"]?.Value<double>() ?? 2;
                int mode = payload["mode"]?.Value<int>() ?? 1;
                // direction is read only in mode 2, where the values left and right choose the
                // branch.
                string direction = payload["direction"]?.ToString() ?? "";
                
                // 单位转换
                double len = CMtoP(length);
                
                // 没有选择图形时，创建新折线
                if (sel.Type != PpSelectionType.ppSelectionShapes)
                {
                    // With no shape selected, a new two-node freeform starts at the slide centre.
                    // len, from CMtoP, is the step in points: the default 2 cm gives about 56.69.
                    float cx = app.ActivePresentation.PageSetup.SlideWidth / 2;
                    float cy = app.ActivePresentation.PageSetup.SlideHeight / 2;
                    double x3 = 0;
                    double y3 = 0;
                    
                    // Mode 1 runs from the centre along angle as an absolute direction. Example:
                    // 30° and 56.69 points put the end at (cx + 49.10, cy − 28.35), up and to the
                    // right.
                    if (mode == 1)
                    {
                        CalculateDirectionBasic(angle, len, ref x3, ref y3);
                        var fb = slide.Shapes.BuildFreeform(MsoEditingType.msoEditingAuto, cx, cy);
                        fb.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto,
                            (float)(cx + x3), (float)(cy + y3), 0, 0, 0, 0);
                        // The new freeform is selected, so the next request finds it in the
                        // selection and extends it.
                        fb.ConvertToShape().Select(MsoTriState.msoTrue);
                    }
                    else if (mode == 2)
                    {
                        CalculateDirectionBasic(angle, len, ref x3, ref y3);
                        // In mode 2 without a selection, left draws the mode-1 vector reversed
                        // through the centre (cx − x3, cy − y3), and right draws the same vector
                        // as mode 1.
                        if (direction == "left")
                        {
                            var fb = slide.Shapes.BuildFreeform(MsoEditingType.msoEditingAuto, cx, cy);
                            fb.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto,
                                (float)(cx - x3), (float)(cy - y3), 0, 0, 0, 0);
                            fb.ConvertToShape().Select(MsoTriState.msoTrue);
                        }
                        else if (direction == "right")
                        {
                            var fb = slide.Shapes.BuildFreeform(MsoEditingType.msoEditingAuto, cx, cy);
                            fb.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto,
                                (float)(cx + x3), (float)(cy + y3), 0, 0, 0, 0);
                            fb.ConvertToShape().Select(MsoTriState.msoTrue);
                        }
                    }
                    
                    InfoBox.ShowInfo("已创建新的折线");
                    return JToken.FromObject(new { success = true, error = "已创建新的折线" });
                }

                // 选择了图形时，添加折线段
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var shapes))
                {
                    return JToken.FromObject(new { success = false, error = "无法读取当前图形选区，请重新选择图形后再试" });
                }
                
                // Only the first shape of the range is used. Other selected shapes are left as
                // they are.
                var type = shapes[1].Type;
                
                // Any other type, such as a picture or a group, gets the message below and is not
                // edited.
                if (type == MsoShapeType.msoAutoShape || type == MsoShapeType.msoFreeform)
                {
                    var selectedShape = shapes[1];
                    // Same insert-then-delete step as the subdivision tools, applied before the
                    // node count is read.
                    if (selectedShape.Type != MsoShapeType.msoFreeform)
                    {
                        selectedShape.Nodes.Insert(1, MsoSegmentType.msoSegmentLine, 
                            MsoEditingType.msoEditingCorner, 0, 0, 0, 0, 0, 0);
                        selectedShape.Nodes.Delete(2);
                    }
                    
                    var pointnum = selectedShape.Nodes.Count;
                    
                    if (mode == 1)
                    {
                        // Inserting after the last node appends the new point, so the line grows
                        // from its end. The step is added to the last node's position, so mode 1
                        // ignores the heading of the previous segment.
                        int node = selectedShape.Nodes.Count;
                        float x = ((float[,])selectedShape.Nodes[node].Points)[1, 1];
                        float y = ((float[,])selectedShape.Nodes[node].Points)[1, 2];
                        double x3 = 0;
                        double y3 = 0;
                        CalculateDirectionBasic(angle, len, ref x3, ref y3);
                        
                        selectedShape.Nodes.Insert(node, MsoSegmentType.msoSegmentLine, 
                            MsoEditingType.msoEditingCorner, (float)(x + x3), (float)(y + y3), 0, 0, 0, 0);
                    }
                    else if (mode == 2)
                    {
                        // Mode 2 needs the last two nodes to know the current heading.
                        if (pointnum < 2)
                        {
                            InfoBox.ShowInfo("形状至少需要2个节点才能使用左/右功能");
                            return JToken.FromObject(new { success = false, error = "形状至少需要2个节点才能使用左/右功能" });
                        }
                        
                        // x1,y1 is the second-to-last node and x2,y2 the last. The new node is
                        // placed len away from x2,y2.
                        double x1 = ((float[,])selectedShape.Nodes[pointnum - 1].Points)[1, 1];
                        double y1 = ((float[,])selectedShape.Nodes[pointnum - 1].Points)[1, 2];
                        double x2 = ((float[,])selectedShape.Nodes[pointnum].Points)[1, 1];
                        double y2 = ((float[,])selectedShape.Nodes[pointnum].Points)[1, 2];
                        double x3 = 0;
                        double y3 = 0;
                        
                        if (direction == "left")
                        {
                            // Left turns are computed from 180 − angle, and right turns from angle
                            // itself. Example: last segment (0,0)→(100,0), angle 30, len 56.69.
                            // Left gives (50.91, −28.35) and right gives (50.91, 28.35), each
                            // meeting the old segment at 30°; an angle of 180 continues straight
                            // on to (156.69, 0).
                            double leftAngle = 180 - angle;
                            // leftAngle exceeds 180 only when angle is negative, which returns the
                            // message below without adding a node.
                            if (leftAngle <= 180)
                            {
                                CalculateLeftNode(x1, y1, x2, y2, leftAngle, len, ref x3, ref y3);
                                selectedShape.Nodes.Insert(pointnum, MsoSegmentType.msoSegmentLine, 
                                    MsoEditingType.msoEditingCorner, (float)x3, (float)y3, 0, 0, 0, 0);
                            }
                            else
                            {
                                InfoBox.ShowInfo("请点击左按钮");
                                return JToken.FromObject(new { success = false, error = "请点击左按钮" });
                            }
                        }
                        else if (direction == "right")
                        {
                            // rightAngle exceeds 180 only when angle does, which returns the
                            // message below without adding a node.
                            double rightAngle = angle;
                            if (rightAngle <= 180)
                            {
                                CalculateRightNode(x1, y1, x2, y2, rightAngle, len, ref x3, ref y3);
                                selectedShape.Nodes.Insert(pointnum, MsoSegmentType.msoSegmentLine, 
                                    MsoEditingType.msoEditingCorner, (float)x3, (float)y3, 0, 0, 0, 0);
                            }
                            else
                            {
                                InfoBox.ShowInfo("请点击右按钮");
                                return JToken.FromObject(new { success = false, error = "请点击右按钮" });
                            }
                        }
                    }
                    
                    // No InfoBox is shown for this success, unlike the new-polyline branch. The
                    // message travels in the error field as it does there.
                    return JToken.FromObject(new { success = true, error = "已添加折线段" });
                }
                else
                {
                    InfoBox.ShowInfo("请选择AutoShape或FreeForm形状");
                    return JToken.FromObject(new { success = false, error = "请选择AutoShape或FreeForm形状" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"执行超级折线失败", ex);
                InfoBox.ShowInfo($"执行失败: {ex.Message}");
                return JToken.FromObject(new { success = false, error = ex.Message });
            }
        }
        
        /// <summary>
        /// 基础方向计算
        /// </summary>
        private static void CalculateDirectionBasic(double angle, double length, ref double nx, ref double ny)
        {
            // Every branch reduces to the same vector (length·cos a, −length·sin a), with angle
            // measured anticlockwise from the positive x axis as seen on a slide whose y points
            // down; 90 gives (0, −length), straight up. An angle outside 0–360 matches no branch
            // and leaves nx and ny as the caller set them, 0 in every call here.
            if ((angle >= 0 && angle < 90) || angle == 360)
            {
                nx = length * Math.Cos(angle * Math.PI / 180);
                ny = -length * Math.Sin(angle * Math.PI / 180);
            }
            else if (angle >= 90 && angle < 180)
            {
                double newAngle = 180 - angle;
                nx = -length * Math.Cos(newAngle * Math.PI / 180);
                ny = -length * Math.Sin(newAngle * Math.PI / 180);
            }
            else if (angle >= 180 && angle < 270)
            {
                double newAngle = 270 - angle;
                nx = -length * Math.Sin(newAngle * Math.PI / 180);
                ny = length * Math.Cos(newAngle * Math.PI / 180);
            }
            else if (angle >= 270 && angle < 360)
            {
                double newAngle = 360 - angle;
                nx = length * Math.Cos(newAngle * Math.PI / 180);
                ny = length * Math.Sin(newAngle * Math.PI / 180);
            }
        }

        /// <summary>
        /// 基础左侧节点计算
        /// </summary>
        private static void CalculateLeftNode(double x1, double y1, double x2, double y2, 
            double radio, double pl, ref double x3, ref double y3)
        {
            // Coordinates within 0.01 of each other are made equal. Near-axis segments then fail
            // the four diagonal tests and reach the vertical and horizontal cases below.
            if (Math.Abs(x1 - x2) <= 0.01)
            {
                x1 = x2;
            }
            if (Math.Abs(y1 - y2) <= 0.01)
            {
                y1 = y2;
            }

            // angle1 is the segment's angle in degrees, between 0 and 90, measured from the axis
            // each case uses. angle is the non-negative gap between angle1 and radio, and together
            // with the case it sets the direction of the new node, placed pl from x2,y2.
            double angle1 = 0;
            double angle = 0;
            
            // 情况1：y2 > y1 && x2 > x1（右下方）
            if (y2 - y1 > 0 && x2 - x1 > 0)
            {
                // Example for this case: (0,0)→(100,100) gives angle1 = atan(1) = 45.
                angle1 = (Math.Atan((y2 - y1) / (x2 - x1))) * 180 / Math.PI;
                // These two branches keep angle non-negative: radio below angle1 uses angle1 −
                // radio, otherwise radio − angle1. Each then splits at 90° and reflects through
                // 180 − angle, so sine and cosine are always taken of an angle under 90.
                if (radio < angle1)
                {
                    angle = angle1 - radio;
                    angle = RoundAngle(angle);
                    
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 + Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Sin(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 - Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Sin(angle * Math.PI / 180) * pl;
                    }
                }
                else
                {
                    angle = radio - angle1;
                    angle = RoundAngle(angle);
                    
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 + Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Sin(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 - Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Sin(angle * Math.PI / 180) * pl;
                    }
                }
            }
            // 情况2：y2 < y1 && x2 > x1（右上方）
            else if (y2 - y1 < 0 && x2 - x1 > 0)
            {
                // In this case angle1 is measured from the vertical, as atan(dx / −dy).
                angle1 = (Math.Atan((x2 - x1) / (y1 - y2))) * 180 / Math.PI;
                if (radio < angle1)
                {
                    angle = angle1 - radio;
                    angle = RoundAngle(angle);
                    
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 + Math.Sin(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Cos(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 - Math.Sin(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Cos(angle * Math.PI / 180) * pl;
                    }
                }
                else
                {
                    angle = radio - angle1;
                    angle = RoundAngle(angle);
                    
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 - Math.Sin(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Cos(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 - Math.Sin(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Cos(angle * Math.PI / 180) * pl;
                    }
                }
            }
            // 情况3：y2 < y1 && x2 < x1（左上方）
            else if (y2 - y1 < 0 && x2 - x1 < 0)
            {
                angle1 = (Math.Atan((y1 - y2) / (x1 - x2))) * 180 / Math.PI;
                if (radio < angle1)
                {
                    angle = angle1 - radio;
                    angle = RoundAngle(angle);
                    
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 - Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Sin(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 + Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Sin(angle * Math.PI / 180) * pl;
                    }
                }
                else
                {
                    angle = radio - angle1;
                    angle = RoundAngle(angle);
                    
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 - Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Sin(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 + Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Sin(angle * Math.PI / 180) * pl;
                    }
                }
            }
            // 情况4：y2 > y1 && x2 < x1（左下方）
            else if (y2 - y1 > 0 && x2 - x1 < 0)
            {
                angle1 = (Math.Atan((x1 - x2) / (y2 - y1))) * 180 / Math.PI;
                if (radio < angle1)
                {
                    angle = angle1 - radio;
                    angle = RoundAngle(angle);
                    
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 - Math.Sin(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Cos(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 + Math.Sin(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Cos(angle * Math.PI / 180) * pl;
                    }
                }
                else
                {
                    angle = radio - angle1;
                    angle = RoundAngle(angle);
                    
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 + Math.Sin(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Cos(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 + Math.Sin(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Cos(angle * Math.PI / 180) * pl;
                    }
                }
            }
            // 情况5：正上方
            else if (Math.Abs(x2 - x1) <= 0.01)
            {
                // The vertical case covers both upward and downward travel; radio is used directly
                // as the angle from the vertical.
                x2 = x1;
                if (y1 - y2 > 0)
                {
                    angle = radio;
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 - Math.Sin(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Cos(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 - Math.Sin(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Cos(angle * Math.PI / 180) * pl;
                    }
                }
                else
                {
                    // A zero-length last segment has no heading, so the node is placed pl to the
                    // left of x2; CalculateRightNode places it pl to the right.
                    if (Math.Abs(y2 - y1) <= 0.01)
                    {
                        x3 = x2 - pl;
                        y3 = y2;
                    }
                    else if (y2 - y1 > 0)
                    {
                        angle = radio;
                        if (angle >= 0 && angle < 90)
                        {
                            x3 = x2 + Math.Sin(angle * Math.PI / 180) * pl;
                            y3 = y2 + Math.Cos(angle * Math.PI / 180) * pl;
                        }
                        else if (angle >= 90 && angle <= 180)
                        {
                            angle = 180 - angle;
                            x3 = x2 + Math.Sin(angle * Math.PI / 180) * pl;
                            y3 = y2 - Math.Cos(angle * Math.PI / 180) * pl;
                        }
                    }
                }
            }
            // 情况6：正右方
            else if (Math.Abs(y2 - y1) <= 0.01)
            {
                // The horizontal case: travel is leftward when x1 > x2 and rightward when x2 > x1.
                y2 = y1;
                if (x1 - x2 > 0)
                {
                    angle = radio;
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 - Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Sin(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 + Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Sin(angle * Math.PI / 180) * pl;
                    }
                }
                else if (x2 - x1 > 0)
                {
                    // Example: rightward travel with radio 150 (user angle 30) reflects to 30° and
                    // gives (x2 − cos30·pl, y2 − sin30·pl), the left result traced in
                    // HandlePolyline.
                    angle = radio;
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 + Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Sin(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 - Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Sin(angle * Math.PI / 180) * pl;
                    }
                }
            }
        }

        /// <summary>
        /// 基础右侧节点计算
        /// </summary>
        private static void CalculateRightNode(double x1, double y1, double x2, double y2, 
            double radio, double pl, ref double x3, ref double y3)
        {
            // Same structure as CalculateLeftNode (near-equal snapping, four diagonal cases, then
            // vertical and horizontal) with its own offset signs. Its caller passes the user angle
            // itself as radio.
            if (Math.Abs(x1 - x2) <= 0.01)
            {
                x1 = x2;
            }
            if (Math.Abs(y1 - y2) <= 0.01)
            {
                y1 = y2;
            }

            double angle1 = 0;
            double angle = 0;
            
            // 情况1：y2 > y1 && x2 > x1（右下方）
            if (y2 - y1 > 0 && x2 - x1 > 0)
            {
                // Example for this case: (0,0)→(100,50) gives angle1 = atan(0.5) ≈ 26.57.
                angle1 = (Math.Atan((y2 - y1) / (x2 - x1))) * 180 / Math.PI;
                if (radio < angle1)
                {
                    angle = angle1 - radio;
                    angle = RoundAngle(angle);
                    
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 - Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Sin(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 + Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Sin(angle * Math.PI / 180) * pl;
                    }
                }
                else
                {
                    angle = radio - angle1;
                    angle = RoundAngle(angle);
                    
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 - Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Sin(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 + Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Sin(angle * Math.PI / 180) * pl;
                    }
                }
            }
            // 情况2：y2 < y1 && x2 > x1（右上方）
            else if (y2 - y1 < 0 && x2 - x1 > 0)
            {
                angle1 = (Math.Atan((x2 - x1) / (y1 - y2))) * 180 / Math.PI;
                if (radio < angle1)
                {
                    angle = angle1 - radio;
                    angle = RoundAngle(angle);
                    
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 - Math.Sin(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Cos(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 + Math.Sin(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Cos(angle * Math.PI / 180) * pl;
                    }
                }
                else
                {
                    angle = radio - angle1;
                    angle = RoundAngle(angle);
                    
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 + Math.Sin(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Cos(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 + Math.Sin(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Cos(angle * Math.PI / 180) * pl;
                    }
                }
            }
            // 情况3：y2 < y1 && x2 < x1（左上方）
            else if (y2 - y1 < 0 && x2 - x1 < 0)
            {
                angle1 = (Math.Atan((y1 - y2) / (x1 - x2))) * 180 / Math.PI;
                if (radio < angle1)
                {
                    angle = angle1 - radio;
                    angle = RoundAngle(angle);
                    
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 + Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Sin(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 - Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Sin(angle * Math.PI / 180) * pl;
                    }
                }
                else
                {
                    angle = radio - angle1;
                    angle = RoundAngle(angle);
                    
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 + Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Sin(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 - Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Sin(angle * Math.PI / 180) * pl;
                    }
                }
            }
            // 情况4：y2 > y1 && x2 < x1（左下方）
            else if (y2 - y1 > 0 && x2 - x1 < 0)
            {
                angle1 = (Math.Atan((x1 - x2) / (y2 - y1))) * 180 / Math.PI;
                if (radio < angle1)
                {
                    angle = angle1 - radio;
                    angle = RoundAngle(angle);
                    
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 + Math.Sin(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Cos(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 - Math.Sin(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Cos(angle * Math.PI / 180) * pl;
                    }
                }
                else
                {
                    angle = radio - angle1;
                    angle = RoundAngle(angle);
                    
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 - Math.Sin(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Cos(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 - Math.Sin(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Cos(angle * Math.PI / 180) * pl;
                    }
                }
            }
            // 情况5：正上方
            else if (Math.Abs(x2 - x1) <= 0.01)
            {
                x2 = x1;
                if (y1 - y2 > 0)
                {
                    angle = radio;
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 + Math.Sin(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Cos(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 + Math.Sin(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Cos(angle * Math.PI / 180) * pl;
                    }
                }
                else
                {
                    if (Math.Abs(y2 - y1) <= 0.01)
                    {
                        // A zero-length last segment puts the node pl to the right of x2.
                        x3 = x2 + pl;
                        y3 = y2;
                    }
                    else if (y2 - y1 > 0)
                    {
                        angle = radio;
                        if (angle >= 0 && angle < 90)
                        {
                            x3 = x2 - Math.Sin(angle * Math.PI / 180) * pl;
                            y3 = y2 - Math.Cos(angle * Math.PI / 180) * pl;
                        }
                        else if (angle >= 90 && angle <= 180)
                        {
                            angle = 180 - angle;
                            x3 = x2 - Math.Sin(angle * Math.PI / 180) * pl;
                            y3 = y2 + Math.Cos(angle * Math.PI / 180) * pl;
                        }
                    }
                }
            }
            // 情况6：正右方
            else if (Math.Abs(y2 - y1) <= 0.01)
            {
                y2 = y1;
                if (x1 - x2 > 0)
                {
                    angle = radio;
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 + Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Sin(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 - Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 - Math.Sin(angle * Math.PI / 180) * pl;
                    }
                }
                else if (x2 - x1 > 0)
                {
                    // Example: segment (0,0)→(100,0) with radio 30 and pl 56.69 gives (50.91,
                    // 28.35), below the segment on the slide.
                    angle = radio;
                    if (angle >= 0 && angle < 90)
                    {
                        x3 = x2 - Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Sin(angle * Math.PI / 180) * pl;
                    }
                    else if (angle >= 90 && angle <= 180)
                    {
                        angle = 180 - angle;
                        x3 = x2 + Math.Cos(angle * Math.PI / 180) * pl;
                        y3 = y2 + Math.Sin(angle * Math.PI / 180) * pl;
                    }
                }
            }
        }

        /// <summary>
        /// 角度取整（处理浮点数问题）
        /// </summary>
        private static double RoundAngle(double angle)
        {
            // Values within 0.001 of a whole number are snapped to it, so the 90 and 180 boundary
            // tests are not missed through floating-point noise. Example: 45.0004 returns 45.
            if (Math.Abs(angle - (int)angle) < 0.001)
            {
                return (int)angle;
            }
            // Example: 89.9996 is 0.9996 from its truncation but 0.0004 from its ceiling, so it
            // returns 90 and takes the 90–180 branch.
            if (Math.Abs(angle - Math.Ceiling(angle)) < 0.001)
            {
                return Math.Ceiling(angle);
            }
            // Anything further from a whole number, such as 29.5, is returned unchanged.
            return angle;
        }

        /// <summary>
        /// 厘米转点
        /// </summary>
        private static double CMtoP(double cm)
        {
            // 72 points per inch over 2.54 cm per inch: 1 cm ≈ 28.35 points, so 2 cm ≈ 56.69.
            return cm * 72 / 2.54;
        }

        /// <summary>
        /// 厘米转点（float版本）
        /// </summary>
        private static float CMtoP1(float cm)
        {
            // The same conversion in float arithmetic: 2f gives about 56.69f.
            return (float)(cm * 72 / 2.54);
        }

        /// <summary>
        /// 加载配置
        /// </summary>
        private static JToken HandleLoadVertexToolsConfig(JToken payload, WebViewUserControl form)
        {
            // Every path returns success true with either the stored object or the defaults, so
            // the page always gets settings to display.
            try
            {
                LogHelper.Info($"=== LoadConfig 开始处理 ===");
                LogHelper.Info($"收到的payload: {payload?.ToString()}");
                
                // 从 Settings 读取配置
                var configJson = Miravik.PowerPoint.Properties.Settings.Default.VertexToolsConfig ?? "";

                object settings;
                if (!string.IsNullOrEmpty(configJson))
                {
                    try
                    {
                        // Parsed without a target type, so the stored JSON goes back to the page
                        // as it is, including any keys the defaults do not have.
                        settings = JsonConvert.DeserializeObject(configJson);
                        LogHelper.Info($"成功加载已保存的配置");
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error($"JSON配置解析失败: {ex.Message}", ex);
                        // A stored value that is not valid JSON is replaced by the defaults for
                        // this answer only. The setting itself is not rewritten here.
                        settings = GetDefaultVertexToolsSettings();
                    }
                }
                else
                {
                    LogHelper.Info($"没有找到保存的配置，使用默认配置");
                    settings = GetDefaultVertexToolsSettings();
                }

                return JToken.FromObject(new { success = true, data = settings, message = "配置加载成功" });
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载配置失败: {ex.Message}", ex);
                // Even an unexpected failure answers success with the defaults; only the message
                // says the load failed.
                return JToken.FromObject(new { success = true, data = GetDefaultVertexToolsSettings(), message = "配置加载失败，使用默认配置" });
            }
        }

        /// <summary>
        /// 保存配置
        /// </summary>
        private static void SaveVertexToolsConfig(JObject data)
        {
            // Values are layered (defaults, then stored values, then the request), with the last
            // one present winning, and the merged six fields are written back.
            try
            {
                // 从 Settings 读取现有配置
                var configJson = Miravik.PowerPoint.Properties.Settings.Default.VertexToolsConfig ?? "";
                
                // 默认配置
                var settings = JObject.FromObject(GetDefaultVertexToolsSettings());
                // The fallbacks after ?? would matter only if the defaults object lacked a key,
                // and it has all six.
                string alignmentType = settings["alignmentType"]?.ToString() ?? "shape";
                string shapeType = settings["shapeType"]?.ToString() ?? "split";
                string splitType = settings["splitType"]?.ToString() ?? "triangle";
                string connectionType = settings["connectionType"]?.ToString() ?? "radial";
                double polylineAngle = settings["polylineAngle"]?.Value<double>() ?? 30;
                double polylineLength = settings["polylineLength"]?.Value<double>() ?? 2;

                // 如果有已保存的配置，使用已保存的
                if (!string.IsNullOrEmpty(configJson))
                {
                    // A stored setting that fails to parse is ignored, and the defaults stay as
                    // the base.
                    try
                    {
                        var savedSettings = JsonConvert.DeserializeObject<JObject>(configJson);
                        if (savedSettings != null)
                        {
                            alignmentType = savedSettings["alignmentType"]?.ToString() ?? alignmentType;
                            shapeType = savedSettings["shapeType"]?.ToString() ?? shapeType;
                            splitType = savedSettings["splitType"]?.ToString() ?? splitType;
                            connectionType = savedSettings["connectionType"]?.ToString() ?? connectionType;
                            polylineAngle = savedSettings["polylineAngle"]?.Value<double>() ?? polylineAngle;
                            polylineLength = savedSettings["polylineLength"]?.Value<double>() ?? polylineLength;
                        }
                    }
                    catch { }
                }

                // 更新新数据到配置
                string newAlignmentType = data?["alignmentType"]?.ToString() ?? alignmentType;
                string newShapeType = data?["shapeType"]?.ToString() ?? shapeType;
                string newSplitType = data?["splitType"]?.ToString() ?? splitType;
                string newConnectionType = data?["connectionType"]?.ToString() ?? connectionType;
                // The request carries the polyline values as angle and length, which take
                // priority; polylineAngle and polylineLength are accepted as a fallback. Example:
                // a request with angle 45 over a stored polylineAngle of 30 saves 45.
                double newPolylineAngle = data?["angle"]?.Value<double>() ?? data?["polylineAngle"]?.Value<double>() ?? polylineAngle;
                double newPolylineLength = data?["length"]?.Value<double>() ?? data?["polylineLength"]?.Value<double>() ?? polylineLength;
                
                var newSettings = new
                {
                    alignmentType = newAlignmentType,
                    shapeType = newShapeType,
                    splitType = newSplitType,
                    connectionType = newConnectionType,
                    polylineAngle = newPolylineAngle,
                    polylineLength = newPolylineLength
                };
                
                // Only these six keys are written, so any other key in the stored JSON is dropped
                // on save.
                var json = JsonConvert.SerializeObject(newSettings);
                Miravik.PowerPoint.Properties.Settings.Default.VertexToolsConfig = json;
                // Save persists the user settings, so LoadConfig in a later session reads this
                // JSON back.
                Miravik.PowerPoint.Properties.Settings.Default.Save();
                
                LogHelper.Info($"保存配置成功: {json}");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存配置失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 获取默认配置
        /// </summary>
        private static object GetDefaultVertexToolsSettings()
        {
            // Shared by LoadConfig and SaveVertexToolsConfig. The values match the fallbacks
            // HandleVertexTools uses for a missing key, and polylineAngle and polylineLength match
            // HandlePolyline's defaults of 30 and 2.
            return new
            {
                alignmentType = "shape",
                shapeType = "split",
                splitType = "triangle",
                connectionType = "radial",
                polylineAngle = 30.0,
                polylineLength = 2.0
            };
        }
        #endregion
    }
}
