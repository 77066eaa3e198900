/*
 * Copies a color from one property of each selected PowerPoint shape (line, text, shadow or fill)
 * onto another property of that same shape, driven by messages from an embedded web page.
 * ShowColorTransfer builds the web view and registers a handler, and an "ExecuteColorTransfer"
 * message is run on the STA thread through PptStaHandler. ExecuteColorTransfer walks the
 * selection, expanding groups one level, and hands each eligible shape to
 * ProcessShapeColorTransfer. That method checks the source and target kinds, reads the source RGB
 * with GetSourceColor and writes it with ApplyTargetColor. Failures are counted rather than
 * thrown, and the result goes back to the page as an anonymous object with success and error
 * fields.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Core;
using Miravik.PowerPoint.Common;
using Miravik.Mix.Controls;
using Miravik.Common;
using Miravik.Mix;

namespace Miravik.PowerPoint.Component
{
    /// <summary>
    /// 形状颜色克隆处理类
    /// 用于将选中形状的颜色克隆到另一个形状上
    /// </summary>
    public class ShaperColorTransfer
    {
        /// <summary>
        /// 执行颜色克隆操作
        /// </summary>
        /// <param name="payload">参数对象</param>
        /// <returns>操作结果</returns>
        private static async Task<object> ExecuteColorTransfer(JObject payload)
        {
            // Any exception raised while reading the window or selection is logged, shown to the
            // user and returned as a failure object instead of reaching the page handler.
            try
            {
                // If no presentation window is open, ActiveWindow throws and control goes to the
                // catch below.
                var selection = PptHandler.Instance.pptApp.ActiveWindow.Selection;
                // Missing keys give null. A null fromType matches no source check, but
                // GetSourceColor then returns -1, so every shape fails.
                string fromType = payload["fromType"]?.ToString();
                string toType = payload["toType"]?.ToString();
                
                // Text or slide selections are rejected before a shape range is read.
                if (selection.Type != PpSelectionType.ppSelectionShapes)
                {
                    InfoBox.ShowWarning("请先选中形状对象");
                    return new { success = false, error = "请先选中形状对象" };
                }

                // This is a second guard with the same message, for selections that report shapes
                // but yield no usable range.
                if (!PowerPointSelectionGuard.TryGetShapeRange(selection, out Microsoft.Office.Interop.PowerPoint.ShapeRange selectedShapes))
                {
                    InfoBox.ShowWarning("请先选中形状对象");
                    return new { success = false, error = "请先选中形状对象" };
                }

                // This counts only top-level items. One selected group of three shapes is reported
                // as 1 in the success message.
                int totalShapes = selectedShapes.Count;
                int errorCount = 0;

                // 遍历所有选中的形状，进行颜色克隆
                for (int i = 1; i <= totalShapes; i++)
                {
                    Microsoft.Office.Interop.PowerPoint.Shape currentShape = selectedShapes[i];
                    // At top level, auto shapes, freeforms and lines are accepted. Inside groups
                    // only auto shapes and freeforms are.
                    if (currentShape.Type == MsoShapeType.msoAutoShape || currentShape.Type == MsoShapeType.msoFreeform || currentShape.Type == MsoShapeType.msoLine)
                    {
                        if (!ProcessShapeColorTransfer(currentShape, fromType, toType))
                        {
                            errorCount++;
                        }
                    }
                    else if (currentShape.Type == MsoShapeType.msoGroup)
                    {
                        // 对于组合图形，遍历内部的子图形
                        var groupShapes = currentShape.GroupItems;
                        // Groups are expanded one level, and each child is counted separately. A
                        // group of four children where three are pictures gives errorCount 3 while
                        // totalShapes is 1.
                        int groupShapeCount = groupShapes.Count;
                        for (int j = 1; j <= groupShapeCount; j++)
                        {
                            Microsoft.Office.Interop.PowerPoint.Shape groupedShape = groupShapes[j];
                            if (groupedShape.Type == MsoShapeType.msoAutoShape || groupedShape.Type == MsoShapeType.msoFreeform)
                            {
                                if (!ProcessShapeColorTransfer(groupedShape, fromType, toType))
                                {
                                    errorCount++;
                                }
                            }
                            else
                            {
                                // A line inside a group is counted as an error here, even though a
                                // top-level line is accepted.
                                errorCount++;
                            }
                        }
                    }
                    else
                    {
                        // Pictures, text boxes, tables and any other top-level type count as one
                        // error each.
                        errorCount++;
                    }
                }

                // 显示处理结果
                if (errorCount > 0)
                {
                    // The hint depends only on fromType, so it describes the source requirement
                    // and not the target one.
                    string errorMessage = GetErrorMessage(fromType, toType);
                    InfoBox.ShowWarning($"有 {errorCount} 个图形不符合要求，{errorMessage}");
                    // Any error makes the result fail, but shapes processed earlier in the loop
                    // keep their new color.
                    return new { success = false, error = $"有 {errorCount} 个图形不符合要求" };
                }
                else
                {
                    InfoBox.ShowInfo($"成功处理 {totalShapes} 个形状的颜色转移");
                    return new { success = true, error = $"成功处理 {totalShapes} 个形状的颜色转移" };
                }
            }
            catch (Exception ex)
            {
                // This handles exceptions outside the per-shape work, because
                // ProcessShapeColorTransfer catches its own.
                LogHelper.Error($"执行颜色克隆时发生异常", ex);
                InfoBox.ShowError($"颜色克隆失败: {ex.Message}");
                return new { success = false, error = ex.Message };
            }
        }

        /// <summary>
        /// 获取错误信息
        /// </summary>
        /// <param name="fromType">源类型</param>
        /// <param name="toType">目标类型</param>
        /// <returns>错误信息</returns>
        private static string GetErrorMessage(string fromType, string toType)
        {
            // null and unrecognized kinds fall to the generic hint.
            switch (fromType)
            {
                case "border":
                    return "请选中纯色线条的形状";
                case "text":
                    return "请选中有纯色文字的形状";
                case "shadow":
                    return "请选中带阴影的形状";
                case "fill":
                    return "请选中纯色填充的形状";
                default:
                    return "请选中合适的形状";
            }
        }

        /// <summary>
        /// 处理单个形状的颜色转移
        /// </summary>
        /// <param name="shape">形状对象</param>
        /// <param name="fromType">源类型</param>
        /// <param name="toType">目标类型</param>
        /// <returns>是否成功</returns>
        private static bool ProcessShapeColorTransfer(Microsoft.Office.Interop.PowerPoint.Shape shape, string fromType, string toType)
        {
            // Any interop exception, for example a property the shape type does not support, is
            // swallowed and reported as false, which the caller counts as an error.
            try
            {
                // 1. 检查源类型是否符合要求
                switch (fromType)
                {
                    case "border":
                        // Only visibility is checked here. Whether the color can actually be read
                        // is decided in GetSourceColor.
                        if (shape.Line.Visible != MsoTriState.msoTrue) return false;
                        break;
                    case "text":
                        // Both a text frame and real text are required, so a shape with an empty
                        // frame is rejected.
                        if (shape.HasTextFrame != MsoTriState.msoTrue || shape.TextFrame2.HasText != MsoTriState.msoTrue) return false;
                        break;
                    case "shadow":
                        if (shape.Shadow.Visible != MsoTriState.msoTrue) return false;
                        break;
                    case "fill":
                        // A visible fill passes here even if it is a pattern or picture.
                        // GetSourceColor rejects those later by returning -1.
                        if (shape.Fill.Visible != MsoTriState.msoTrue) return false;
                        break;
                }

                // 2. 检查目标类型是否符合要求
                switch (toType)
                {
                    // "shadow" and unrecognized target kinds have no precondition in this switch.
                    case "text":
                        if (shape.HasTextFrame != MsoTriState.msoTrue || shape.TextFrame2.HasText != MsoTriState.msoTrue) return false;
                        break;
                    case "fill":
                        // A fill target is limited to auto shapes and freeforms, so a top-level
                        // line with toType "fill" fails here.
                        if (shape.Type != MsoShapeType.msoAutoShape && shape.Type != MsoShapeType.msoFreeform) return false;
                        break;
                    case "line":
                        if (shape.Type != MsoShapeType.msoAutoShape && shape.Type != MsoShapeType.msoFreeform && shape.Type != MsoShapeType.msoLine) return false;
                        break;
                }

                // 3. 获取源颜色
                int sourceColor = GetSourceColor(shape, fromType);
                // RGB values lie between 0 and 0xFFFFFF, so the -1 sentinel cannot clash with a
                // real color.
                if (sourceColor == -1) return false;

                // 4. 应用目标颜色
                ApplyTargetColor(shape, toType, sourceColor);
                // This returns true once ApplyTargetColor returns, even for an unrecognized toType
                // that changes nothing.
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 获取源颜色
        /// </summary>
        /// <param name="shape">形状对象</param>
        /// <param name="fromType">源类型</param>
        /// <returns>颜色值</returns>
        private static int GetSourceColor(Microsoft.Office.Interop.PowerPoint.Shape shape, string fromType)
        {
            // Visibility is checked again, so the method returns -1 on its own instead of relying
            // on the caller's checks.
            switch (fromType)
            {
                case "border":
                    if (shape.Line.Visible == MsoTriState.msoTrue)
                        return shape.Line.ForeColor.RGB;
                    break;
                case "text":
                    if (shape.HasTextFrame == MsoTriState.msoTrue && shape.TextFrame2.HasText == MsoTriState.msoTrue)
                        return shape.TextFrame2.TextRange.Font.Fill.ForeColor.RGB;
                    break;
                case "shadow":
                    if (shape.Shadow.Visible == MsoTriState.msoTrue)
                        return shape.Shadow.ForeColor.RGB;
                    break;
                case "fill":
                    if (shape.Fill.Visible == MsoTriState.msoTrue)
                    {
                        // A solid fill gives its fore color, and a gradient gives its first stop
                        // (stops are 1-based). Patterns, textures and pictures fall through to -1.
                        if (shape.Fill.Type == MsoFillType.msoFillSolid)
                            return shape.Fill.ForeColor.RGB;
                        else if (shape.Fill.Type == MsoFillType.msoFillGradient)
                            return shape.Fill.GradientStops[1].Color.RGB;
                    }
                    break;
            }
            return -1;
        }

        /// <summary>
        /// 应用目标颜色
        /// </summary>
        /// <param name="shape">形状对象</param>
        /// <param name="toType">目标类型</param>
        /// <param name="color">颜色值</param>
        private static void ApplyTargetColor(Microsoft.Office.Interop.PowerPoint.Shape shape, string toType, int color)
        {
            // An unrecognized toType leaves the shape unchanged.
            switch (toType)
            {
                case "fill":
                    // Only msoFalse switches the fill on, so a mixed state is left as it is before
                    // the color is set.
                    if (shape.Fill.Visible == MsoTriState.msoFalse) shape.Fill.Visible = MsoTriState.msoTrue;
                    shape.Fill.ForeColor.RGB = color;
                    break;
                case "text":
                    // The text is recolored only if text still exists. Otherwise nothing happens,
                    // and the caller still reports success.
                    if (shape.HasTextFrame == MsoTriState.msoTrue && shape.TextFrame2.HasText == MsoTriState.msoTrue)
                        shape.TextFrame2.TextRange.Font.Fill.ForeColor.RGB = color;
                    break;
                case "shadow":
                    // A hidden shadow is made visible first, so the new color actually shows.
                    if (shape.Shadow.Visible == MsoTriState.msoFalse) shape.Shadow.Visible = MsoTriState.msoTrue;
                    shape.Shadow.ForeColor.RGB = color;
                    break;
                case "line":
                    // A hidden outline is shown with a 2-point weight so the color is visible. An
                    // outline that is already visible keeps its weight.
                    if (shape.Line.Visible == MsoTriState.msoFalse)
                    {
                        shape.Line.Visible = MsoTriState.msoTrue;
                        shape.Line.Weight = 2f; // 默认线宽
                    }
                    shape.Line.ForeColor.RGB = color;
                    break;
            }
        }

        /// <summary>
        /// 显示颜色克隆界面
        /// </summary>
        /// <returns>用户控件</returns>
        public static UserControl ShowColorTransfer()
        {
            // 创建WebViewUserControl实例
            var webViewControl = new WebViewUserControl(Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "ColorTransfer.html"));

            // 注册处理程序
            webViewControl.RegisterHandler(async (action, payload, id) =>
            {
                // The outer catch turns any failure, including an unknown action, into an error
                // object for the page.
                try
                {
                    switch (action)
                    {
                        case "ShowHelp":
                            // 显示帮助界面
                            try
                            {
                                LogHelper.Info("收到ShowHelp请求");
                                
                                // 从请求数据中获取帮助参数
                                string helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                                string helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                                string helpContent = payload?["helpContent"]?.Value<string>() ?? "";
                                
                                LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");
                                
                                // 显示帮助界面
                                try
                                {
                                    LogHelper.Info("开始执行HelpManager.ShowCtrlHelp");
                                    // Help failures are only logged, and the page gets null either
                                    // way.
                                    HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                    LogHelper.Info("HelpManager.ShowCtrlHelp执行完成");
                                }
                                catch (Exception helpEx)
                                {
                                    LogHelper.Error($"执行帮助失败: {helpEx.Message}", helpEx);
                                }
                                
                                LogHelper.Info("ShowHelp请求处理完成，返回null");
                                return null;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"处理帮助请求失败: {ex.Message}", ex);
                                return null;
                            }
                        case "ExecuteColorTransfer":
                            // ExecuteColorTransfer contains no await, so its task is already
                            // complete and GetResult does not block. The anonymous result is
                            // converted to a JToken for the page.
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync<object>(() => ExecuteColorTransfer(payload).GetAwaiter().GetResult()));
                        default:
                            // This is caught by the outer handler and returned to the page as an
                            // error object.
                            throw new Exception($"未知操作: {action}");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"执行 {action} 时发生异常: {ex.Message}", ex);
                    return JToken.FromObject(new { success = false, error = ex.Message });
                }
            });

            // The caller hosts the returned control, and the handler stays registered for as long
            // as the control exists.
            return webViewControl;
        }
    }
}
