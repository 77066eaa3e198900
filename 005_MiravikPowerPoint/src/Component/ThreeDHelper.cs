/*
 * Hosts a web page in a WebView panel and carries out its requests on the current PowerPoint
 * selection. Each message from the page arrives as an action name and a JSON payload, and the
 * dispatcher routes it to one of three handlers: 3D shape effects, transparent padding for
 * positioning, or a perspective camera. Help requests go to the help manager instead. Each of
 * those three handlers runs its COM work through PptStaHandler's STA invoker, reads the active
 * window's selection and stops with a warning when no shape range can be taken from it. It then
 * edits every selected shape in place and returns an anonymous success/message object, which the
 * dispatcher serialises back to the page. The padding helpers take the application from
 * PptHandler.Instance.pptApp rather than from the STA handler.
 */
using Miravik.Common;
using Miravik.Mix.Controls;
using Miravik.PowerPoint.Common;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Windows.Forms;


namespace Miravik.PowerPoint.Component
{
    /// <summary>
    /// Stateless set of static members; the only public entry point builds the panel, and all other
    /// methods are reached through its message handler.
    /// </summary>
    public class ThreeDHelper
    {
        /// <summary>
        /// Creates the web view from the PPTHtml folder under MiravikInfo.CurrentPath and attaches
        /// one handler for every message. The caller receives the control and is responsible for
        /// placing it in a host window.
        /// </summary>
        public static UserControl Show3DHelp()
        {
            Miravik.Mix.WebViewUserControl webViewControl = new Miravik.Mix.WebViewUserControl(Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "3DHelp.html"));
            // Each action returns its handler's result as a JToken, and an unrecognised action
            // gets a failure object. Any exception escaping a handler is logged and turned into a
            // failure object carrying the exception message, so the page always gets an answer and
            // never an unhandled fault.
            webViewControl.RegisterHandler(async (action, payload, id) => {
                try {
                    switch (action) {
                        case "processPosition": return JToken.FromObject(await ProcessPosition(payload));
                        case "processVisualEffect": return JToken.FromObject(await ProcessVisualEffect(payload));
                        case "ShowHelp": {
                            try {
                                // Missing keys or a null payload fall back to empty strings, so
                                // the help manager is called even with an incomplete request.
                                string helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                                string helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                                string helpContent = payload?["helpContent"]?.Value<string>() ?? "";
                                Miravik.Mix.HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                            } catch (Exception ex) {
                                // A help failure is only logged; control still reaches the break
                                // and the page receives null instead of an error object.
                                LogHelper.Error("处理帮助请求失败: " + ex.Message, ex);
                            }
                            break;
                        }
                        case "process3DShape": return JToken.FromObject(await Process3DShape(payload));
                        default: return JToken.FromObject(new { success = false, message = "未知操作" });
                    }
                    // Reached only from the ShowHelp case, whose break leaves the switch without
                    // producing a result object.
                    return null;
                } catch (Exception ex) {
                    LogHelper.Error("三维辅助处理失败: " + ex.Message, ex);
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });
            return webViewControl;
        }

        // ==================== 三维形状处理 ====================

        private static async System.Threading.Tasks.Task<object> Process3DShape(JObject data)
        {
            // The whole body runs inside the STA invoker so that every PowerPoint COM call,
            // InfoBox call included, happens in that context, and the returned object becomes the
            // awaited result.
            return await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    Microsoft.Office.Interop.PowerPoint.Application app = PptStaHandler.Instance.GetApplication();
                    Selection selection = app.ActiveWindow.Selection;

                    // When the selection holds no shapes (for example, text or slide selection
                    // only), the user is warned and nothing is changed.
                    if (!PowerPointSelectionGuard.TryGetShapeRange(selection, out ShapeRange shapeRange))
                    {
                        InfoBox.ShowWarning("请选中一个图形");
                        return new { success = false, message = "请选中一个图形" };
                    }

                    // A missing key yields null and ends in the default case. A null data object
                    // throws here and is reported through the catch block.
                    string shapeEffect = data["shapeEffect"]?.ToString();
                    // The count is captured once, and the Interop collection is 1-based, so every
                    // loop runs from 1 to shapeCount inclusive.
                    int shapeCount = shapeRange.Count;

                    switch (shapeEffect)
                    {
                        case "sphere":
                            for (int i = 1; i <= shapeCount; i++)
                                Apply3DSphere(shapeRange[i]);
                            InfoBox.ShowInfo($"已对 {shapeCount} 个对象应用球体效果");
                            break;

                        case "cube":
                            for (int i = 1; i <= shapeCount; i++)
                                Apply3DCube(shapeRange[i]);
                            InfoBox.ShowInfo($"已对 {shapeCount} 个对象应用立方体效果");
                            break;

                        case "crystal":
                            for (int i = 1; i <= shapeCount; i++)
                                Apply3DCrystal(shapeRange[i]);
                            InfoBox.ShowInfo($"已对 {shapeCount} 个对象应用水晶体效果");
                            break;

                        case "ripple-cube":
                            // When the selected shapes are children inside a group, the range is
                            // edited directly. Otherwise the move scope is opened first, and the
                            // selection is read again because the scope may have replaced it.
                            if (PowerPointSelectionGuard.HasChildShapeRange(selection))
                            {
                                ApplyRippleCube(shapeRange);
                            }
                            else
                            {
                                using (ShapeCompositeMoveScope moveScope = ShapeCompositeMoveScope.Create(app))
                                {
                                    if (!moveScope.CanExecute)
                                    {
                                        // When the scope cannot run, its own error text is
                                        // returned and no shape is touched; the using block still
                                        // disposes the scope.
                                        return new { success = false, message = moveScope.ErrorMessage };
                                    }

                                    if (!PowerPointSelectionGuard.TryGetShapeRange(app.ActiveWindow.Selection, out ShapeRange movedShapes))
                                    {
                                        return new { success = false, message = "无法获取临时组合后的形状范围" };
                                    }

                                    // Offsets are applied after the cube layout and before the
                                    // scope is disposed, so the layout is computed on the
                                    // temporarily combined shapes first.
                                    ApplyRippleCube(movedShapes);
                                    moveScope.ApplyVirtualGroupOffsets();
                                }
                            }

                            // Only counts accepted by ApplyRippleCube get the success notice. For
                            // any other count that method shows its own warning, yet this handler
                            // still reports success below.
                            if (shapeCount == 3 || shapeCount == 6)
                            {
                                InfoBox.ShowInfo("已应用沙漪立方拼效果");
                            }
                            break;

                        case "remove-3d":
                            for (int i = 1; i <= shapeCount; i++)
                                Remove3DEffect(shapeRange[i]);
                            InfoBox.ShowInfo($"已移除 {shapeCount} 个对象的三维效果");
                            break;

                        default:
                            InfoBox.ShowWarning("未知的三维形状效果");
                            return new { success = false, message = "未知的三维形状效果" };
                    }

                    return new { success = true, message = "操作完成" };
                }
                catch (Exception ex)
                {
                    // Any COM failure part-way through leaves shapes edited up to that point,
                    // since no undo is attempted; the error is logged, shown and returned.
                    LogHelper.Error("处理三维形状失败: " + ex.Message, ex);
                    InfoBox.ShowError("处理失败: " + ex.Message);
                    return new { success = false, message = ex.Message };
                }
            });
        }

        /// <summary>
        /// Depth d is half the shorter side, so a 200 x 100 shape gives w = 100, h = 50 and d = 50.
        /// Circle bevels with depth and inset d on both faces round the flat shape into a ball-like
        /// solid.
        /// </summary>
        private static void Apply3DSphere(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            float w = shape.Width / 2f;
            float h = shape.Height / 2f;
            float d = Math.Min(w, h);

            shape.ThreeD.BevelBottomType = MsoBevelType.msoBevelCircle;
            shape.ThreeD.BevelBottomDepth = d;
            shape.ThreeD.BevelBottomInset = d;
            shape.ThreeD.BevelTopType = MsoBevelType.msoBevelCircle;
            shape.ThreeD.BevelTopDepth = d;
            shape.ThreeD.BevelTopInset = d;

            // The default camera and tilt are set only when all three rotations are zero, so a
            // shape the user has already rotated keeps its orientation.
            if (shape.ThreeD.RotationX == 0 && shape.ThreeD.RotationY == 0 && shape.ThreeD.RotationZ == 0)
            {
                shape.ThreeD.SetPresetCamera(MsoPresetCamera.msoCameraPerspectiveFront);
                shape.ThreeD.FieldOfView = 45f;
                shape.ThreeD.RotationX = 350f;
                shape.ThreeD.RotationY = 10f;
                shape.ThreeD.RotationZ = 0f;
            }

            // Z lifts the shape by the same d, so the extrusion is centred on the shape's own
            // depth scale.
            shape.ThreeD.Z = d;
        }

        /// <summary>
        /// Same sizing as the sphere, but with zero inset, so the bevels rise straight up as box
        /// sides. The bevel type is not set, so whatever type the shape already has stays in
        /// effect. For example, 120 x 80 gives d = 40.
        /// </summary>
        private static void Apply3DCube(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            float w = shape.Width / 2f;
            float h = shape.Height / 2f;
            float d = Math.Min(w, h);

            shape.ThreeD.BevelBottomDepth = d;
            shape.ThreeD.BevelBottomInset = 0;
            shape.ThreeD.BevelTopDepth = d;
            shape.ThreeD.BevelTopInset = 0;

            if (shape.ThreeD.RotationX == 0 && shape.ThreeD.RotationY == 0 && shape.ThreeD.RotationZ == 0)
            {
                shape.ThreeD.SetPresetCamera(MsoPresetCamera.msoCameraPerspectiveFront);
                shape.ThreeD.FieldOfView = 45f;
                shape.ThreeD.RotationX = 350f;
                shape.ThreeD.RotationY = 10f;
                shape.ThreeD.RotationZ = 0f;
            }

            shape.ThreeD.Z = d;
        }

        /// <summary>
        /// Angle bevels with depth 1.6·d and inset d give faceted sides. For a 100 x 100 shape, d =
        /// 50, bevel depth and Z = 80, and inset = 50.
        /// </summary>
        private static void Apply3DCrystal(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            float w = shape.Width / 2f;
            float h = shape.Height / 2f;
            float d = Math.Min(w, h);

            shape.ThreeD.BevelBottomType = MsoBevelType.msoBevelAngle;
            shape.ThreeD.BevelBottomDepth = d * 1.6f;
            shape.ThreeD.BevelBottomInset = d;
            shape.ThreeD.BevelTopType = MsoBevelType.msoBevelAngle;
            shape.ThreeD.BevelTopDepth = d * 1.6f;
            shape.ThreeD.BevelTopInset = d;

            // The crystal's default orientation (90, 300, 270) differs from the sphere and cube,
            // and like them it is applied only when the shape is unrotated.
            if (shape.ThreeD.RotationX == 0 && shape.ThreeD.RotationY == 0 && shape.ThreeD.RotationZ == 0)
            {
                shape.ThreeD.SetPresetCamera(MsoPresetCamera.msoCameraPerspectiveFront);
                shape.ThreeD.FieldOfView = 45f;
                shape.ThreeD.RotationX = 90f;
                shape.ThreeD.RotationY = 300f;
                shape.ThreeD.RotationZ = 270f;
            }

            shape.ThreeD.Z = d * 1.6f;
        }

        /// <summary>
        /// 沙漪立方拼：应用沙漪立方拼效果到6个或3个形状
        /// </summary>
        private static void ApplyRippleCube(ShapeRange range)
        {
            int count = range.Count;
            // Any other count leaves the shapes untouched; the only feedback is this warning.
            if (count != 6 && count != 3)
            {
                InfoBox.ShowWarning("沙漪立方拼需要6个或3个正方形");
                return;
            }

            // Aligning centres and middles relative to each other (not to the slide) stacks all
            // faces on one shared centre point, which each face is then pushed out from.
            range.Align(MsoAlignCmd.msoAlignCenters, MsoTriState.msoFalse);
            range.Align(MsoAlignCmd.msoAlignMiddles, MsoTriState.msoFalse);

            // Bringing 1 and then 2 to front leaves shape 2 topmost and shape 1 below it, while
            // shape 3 goes to the back of the stack.
            range[1].ZOrder(MsoZOrderCmd.msoBringToFront);
            range[2].ZOrder(MsoZOrderCmd.msoBringToFront);
            range[3].ZOrder(MsoZOrderCmd.msoSendToBack);

            if (count == 6)
            {
                // Faces 1 to 4 turn about X in 90° steps (0, 90, 180, 270), forming the ring of
                // the cube. Each is moved out by half its width, so equal squares meet at the
                // edges.
                for (int i = 1; i <= 4; i++)
                {
                    var s = range[i];
                    s.ThreeD.SetPresetCamera(MsoPresetCamera.msoCameraPerspectiveFront);
                    s.ThreeD.FieldOfView = 45f;
                    s.ThreeD.RotationX = 90f * (i - 1);
                    s.ThreeD.RotationY = 0f;
                    s.ThreeD.RotationZ = 0f;
                    s.ThreeD.Z = s.Width / 2f;
                }

                // Faces 5 and 6 turn about Y to 270 and 90 degrees, closing the two remaining
                // sides of the cube.
                for (int i = 5; i <= 6; i++)
                {
                    var s = range[i];
                    s.ThreeD.SetPresetCamera(MsoPresetCamera.msoCameraPerspectiveFront);
                    s.ThreeD.FieldOfView = 45f;
                    s.ThreeD.RotationX = 0f;
                    s.ThreeD.RotationY = 270f - 180f * (i - 5);
                    s.ThreeD.RotationZ = 0f;
                    s.ThreeD.Z = s.Width / 2f;
                }
            }

            if (count == 3)
            {
                // The three-face corner uses a flat face, one turned 90° about X and one turned
                // 270° about Y. Each Z is half of another face's width or height, which matches
                // only when the squares are the same size.
                range[1].ThreeD.SetPresetCamera(MsoPresetCamera.msoCameraPerspectiveFront);
                range[1].ThreeD.FieldOfView = 45f;
                range[1].ThreeD.RotationX = 0f;
                range[1].ThreeD.RotationY = 0f;
                range[1].ThreeD.RotationZ = 0f;
                range[1].ThreeD.Z = range[2].Width / 2f;

                range[2].ThreeD.SetPresetCamera(MsoPresetCamera.msoCameraPerspectiveFront);
                range[2].ThreeD.FieldOfView = 45f;
                range[2].ThreeD.RotationX = 90f;
                range[2].ThreeD.RotationY = 0f;
                range[2].ThreeD.RotationZ = 0f;
                range[2].ThreeD.Z = range[1].Width / 2f;

                range[3].ThreeD.SetPresetCamera(MsoPresetCamera.msoCameraPerspectiveFront);
                range[3].ThreeD.FieldOfView = 45f;
                range[3].ThreeD.RotationX = 0f;
                range[3].ThreeD.RotationY = 270f;
                range[3].ThreeD.RotationZ = 0f;
                range[3].ThreeD.Z = range[1].Height / 2f;
            }
        }

        /// <summary>
        /// Hides the 3D format and zeroes bevels, contour and extrusion depth, then resets
        /// rotation. The camera preset, field of view and Z set by the other effects are not
        /// changed here.
        /// </summary>
        private static void Remove3DEffect(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            shape.ThreeD.Visible = MsoTriState.msoFalse;
            shape.ThreeD.BevelBottomType = MsoBevelType.msoBevelNone;
            shape.ThreeD.BevelTopType = MsoBevelType.msoBevelNone;
            shape.ThreeD.ContourWidth = 0;
            shape.ThreeD.Depth = 0;
            shape.ThreeD.ResetRotation();
        }

        // ==================== 补位处理 ====================

        private static async System.Threading.Tasks.Task<object> ProcessPosition(JObject data)
        {
            // Same STA pattern as the shape handler: validate the selection, choose the padding
            // mode from positionEffect, and return a success or failure object.
            return await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    Microsoft.Office.Interop.PowerPoint.Application app = PptStaHandler.Instance.GetApplication();
                    Selection selection = app.ActiveWindow.Selection;

                    if (!PowerPointSelectionGuard.TryGetShapeRange(selection, out ShapeRange shapeRange))
                    {
                        InfoBox.ShowWarning("请选中对象");
                        return new { success = false, message = "请选中对象" };
                    }

                    // A missing key leads to the default branch. A null data object throws and is
                    // reported by the catch block.
                    string positionEffect = data["positionEffect"]?.ToString();

                    switch (positionEffect)
                    {
                        case "horizontal":
                            AdjustHorizontalPosition(shapeRange);
                            InfoBox.ShowInfo("已完成水平补位");
                            break;

                        case "vertical":
                            AdjustVerticalPosition(shapeRange);
                            InfoBox.ShowInfo("已完成垂直补位");
                            break;

                        case "batch":
                            AdjustBatchPosition(shapeRange);
                            InfoBox.ShowInfo("已完成批量补位");
                            break;

                        default:
                            InfoBox.ShowWarning("未知的补位方式");
                            return new { success = false, message = "未知的补位方式" };
                    }

                    return new { success = true, message = "操作完成" };
                }
                catch (Exception ex)
                {
                    LogHelper.Error("处理补位调整失败: " + ex.Message, ex);
                    InfoBox.ShowError("处理失败: " + ex.Message);
                    return new { success = false, message = ex.Message };
                }
            });
        }

        /// <summary>
        /// For each shape, a rectangle twice as wide is added and centred horizontally on it. For
        /// example, Left 100 and Width 60 give a rectangle from 70 to 190, both centred at 130, so
        /// a group of the two keeps the shape's horizontal centre.
        /// </summary>
        private static void AdjustHorizontalPosition(ShapeRange range)
        {
            Microsoft.Office.Interop.PowerPoint.Application app = PptHandler.Instance.pptApp;
            int count = range.Count;
            // Whether the selection sits inside a group is decided once, before any shape is
            // added, and that decision is used for every item.
            bool hasChildShapeRange = PowerPointSelectionGuard.HasChildShapeRange(app.ActiveWindow.Selection);

            for (int i = 1; i <= count; i++)
            {
                // The slide number is read from the live selection on each pass, because the
                // grouping step below changes what is selected.
                int slideId = app.ActiveWindow.Selection.SlideRange.SlideNumber;
                Microsoft.Office.Interop.PowerPoint.Shape originalShape = range[i];
                Microsoft.Office.Interop.PowerPoint.Shape newShape = app.ActivePresentation.Slides[slideId].Shapes.AddShape(
                    MsoAutoShapeType.msoShapeRectangle,
                    originalShape.Left - originalShape.Width / 2f,
                    originalShape.Top,
                    originalShape.Width * 2f,
                    originalShape.Height);

                // White fill at full transparency with no outline makes the padding invisible
                // while still counting toward the group bounds; sending it to the back keeps it
                // from covering other content.
                newShape.Fill.ForeColor.RGB = 0xFFFFFF;
                newShape.Fill.Transparency = 1f;
                newShape.Line.Visible = MsoTriState.msoFalse;
                newShape.ZOrder(MsoZOrderCmd.msoSendToBack);

                // Outside a group the original and its padding are grouped by name. Inside an
                // existing group the padding is only selected, replacing the selection, so the
                // last padding added ends up selected.
                if (!hasChildShapeRange)
                {
                    TryGroupCreatedShapes((Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide, new[] { originalShape.Name, newShape.Name }, newShape);
                }
                else
                {
                    newShape.Select(MsoTriState.msoTrue);
                }
            }
        }

        /// <summary>
        /// Vertical counterpart of the horizontal padding: the rectangle is twice as tall and
        /// centred on the shape. For example, Top 50 and Height 40 give Top 30 and Height 80, both
        /// centred at 70.
        /// </summary>
        private static void AdjustVerticalPosition(ShapeRange range)
        {
            Microsoft.Office.Interop.PowerPoint.Application app = PptHandler.Instance.pptApp;
            int count = range.Count;
            bool hasChildShapeRange = PowerPointSelectionGuard.HasChildShapeRange(app.ActiveWindow.Selection);

            for (int i = 1; i <= count; i++)
            {
                int slideId = app.ActiveWindow.Selection.SlideRange.SlideNumber;
                Microsoft.Office.Interop.PowerPoint.Shape originalShape = range[i];
                Microsoft.Office.Interop.PowerPoint.Shape newShape = app.ActivePresentation.Slides[slideId].Shapes.AddShape(
                    MsoAutoShapeType.msoShapeRectangle,
                    originalShape.Left,
                    originalShape.Top - originalShape.Height / 2f,
                    originalShape.Width,
                    originalShape.Height * 2f);

                newShape.Fill.ForeColor.RGB = 0xFFFFFF;
                newShape.Fill.Transparency = 1f;
                newShape.Line.Visible = MsoTriState.msoFalse;
                newShape.ZOrder(MsoZOrderCmd.msoSendToBack);

                if (!hasChildShapeRange)
                {
                    TryGroupCreatedShapes((Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide, new[] { originalShape.Name, newShape.Name }, newShape);
                }
                else
                {
                    newShape.Select(MsoTriState.msoTrue);
                }
            }
        }

        /// <summary>
        /// Adds both a horizontal and a vertical padding rectangle per shape, each centred on the
        /// original, so the group keeps its centre on both axes.
        /// </summary>
        private static void AdjustBatchPosition(ShapeRange range)
        {
            Microsoft.Office.Interop.PowerPoint.Application app = PptHandler.Instance.pptApp;
            int count = range.Count;
            bool hasChildShapeRange = PowerPointSelectionGuard.HasChildShapeRange(app.ActiveWindow.Selection);

            for (int i = 1; i <= count; i++)
            {
                int slideId = app.ActiveWindow.Selection.SlideRange.SlideNumber;
                Microsoft.Office.Interop.PowerPoint.Shape originalShape = range[i];

                Microsoft.Office.Interop.PowerPoint.Shape newShape1 = app.ActivePresentation.Slides[slideId].Shapes.AddShape(
                    MsoAutoShapeType.msoShapeRectangle,
                    originalShape.Left - originalShape.Width / 2f,
                    originalShape.Top,
                    originalShape.Width * 2f,
                    originalShape.Height);

                newShape1.Fill.ForeColor.RGB = 0xFFFFFF;
                newShape1.Fill.Transparency = 1f;
                newShape1.Line.Visible = MsoTriState.msoFalse;
                newShape1.ZOrder(MsoZOrderCmd.msoSendToBack);

                Microsoft.Office.Interop.PowerPoint.Shape newShape2 = app.ActivePresentation.Slides[slideId].Shapes.AddShape(
                    MsoAutoShapeType.msoShapeRectangle,
                    originalShape.Left,
                    originalShape.Top - originalShape.Height / 2f,
                    originalShape.Width,
                    originalShape.Height * 2f);

                newShape2.Fill.ForeColor.RGB = 0xFFFFFF;
                newShape2.Fill.Transparency = 1f;
                newShape2.Line.Visible = MsoTriState.msoFalse;
                newShape2.ZOrder(MsoZOrderCmd.msoSendToBack);

                // All three shapes are grouped together, and the vertical padding serves as the
                // fallback selection if grouping is refused.
                if (!hasChildShapeRange)
                {
                    TryGroupCreatedShapes(
                        (Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide,
                        new[] { originalShape.Name, newShape1.Name, newShape2.Name },
                        newShape2);
                }
                else
                {
                    newShape2.Select(MsoTriState.msoTrue);
                }
            }
        }

        /// <summary>
        /// Groups the named shapes on the slide and selects the new group. With no slide or fewer
        /// than two names, it selects the fallback shape instead. Because the lookup is by name, it
        /// relies on those names identifying the intended shapes on that slide.
        /// </summary>
        private static void TryGroupCreatedShapes(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            string[] shapeNames,
            Microsoft.Office.Interop.PowerPoint.Shape fallbackSelection)
        {
            try
            {
                if (slide == null || shapeNames == null || shapeNames.Length < 2)
                {
                    fallbackSelection?.Select(MsoTriState.msoTrue);
                    return;
                }

                slide.Shapes.Range(shapeNames)
                    .Group()
                    .Select(MsoTriState.msoTrue);
            }
            catch (Exception ex)
            {
                // When PowerPoint refuses the group, the padding shapes stay ungrouped on the
                // slide and the fallback is selected. A failure of that selection is ignored, so
                // the caller's loop continues.
                LogHelper.Warning("三维补位临时组合被宿主拒绝，已保留补位元素：" + ex.Message);
                try { fallbackSelection?.Select(MsoTriState.msoTrue); } catch { }
            }
        }
        // ==================== 视觉特效处理 ====================

        private static async System.Threading.Tasks.Task<object> ProcessVisualEffect(JObject data)
        {
            // Applies the perspective camera to every selected shape through the same STA and
            // selection-check path, reporting the number of shapes changed.
            return await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
            {
                try
                {
                    Microsoft.Office.Interop.PowerPoint.Application app = PptStaHandler.Instance.GetApplication();
                    Selection selection = app.ActiveWindow.Selection;

                    if (!PowerPointSelectionGuard.TryGetShapeRange(selection, out ShapeRange shapeRange))
                    {
                        InfoBox.ShowWarning("请选中对象");
                        return new { success = false, message = "请选中对象" };
                    }

                    int shapeCount = shapeRange.Count;

                    for (int i = 1; i <= shapeCount; i++)
                        AddPerspectiveEffect(shapeRange[i]);

                    InfoBox.ShowInfo($"已对 {shapeCount} 个对象添加透视效果");
                    return new { success = true, message = "操作完成" };
                }
                catch (Exception ex)
                {
                    LogHelper.Error("处理视觉特效失败: " + ex.Message, ex);
                    InfoBox.ShowError("处理失败: " + ex.Message);
                    return new { success = false, message = ex.Message };
                }
            });
        }

        /// <summary>
        /// The preset camera call can alter the rotation, so the three angles are read first and
        /// written back afterwards. The net change is then only the perspective-front camera and a
        /// 45° field of view.
        /// </summary>
        private static void AddPerspectiveEffect(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            float originalRotationX = shape.ThreeD.RotationX;
            float originalRotationY = shape.ThreeD.RotationY;
            float originalRotationZ = shape.ThreeD.RotationZ;

            shape.ThreeD.SetPresetCamera(MsoPresetCamera.msoCameraPerspectiveFront);
            shape.ThreeD.FieldOfView = 45f;
            shape.ThreeD.RotationX = originalRotationX;
            shape.ThreeD.RotationY = originalRotationY;
            shape.ThreeD.RotationZ = originalRotationZ;
        }
    }
}
