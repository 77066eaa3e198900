/*
 * Serves a web-view panel from which the user picks an alignment mode and moves the shapes
 * selected in the active PowerPoint window. ShowAlignmentMethod registers one handler that routes
 * page actions: settings are loaded from or saved to a JSON file in the Settings folder, and
 * alignment requests go through ExecuteAlignment. ExecuteAlignment opens a
 * ShapeCompositeMoveScope, retries once with another scope flag when the selection index goes out
 * of range, and passes the JSON to ExecuteAlignmentCore. ExecuteAlignmentCore dispatches on three
 * levels of keys to the Apply methods, and each of these reads the current selection, directly or
 * through a helper, and writes Left, Top, Width or Height on the shapes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.PowerPoint.Common;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json.Linq;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace Miravik.PowerPoint.Component
{
    /// <summary>
    /// 形状对齐工具
    /// </summary>
    public class ShapeAlignment
    {
        /// <summary>
        /// 显示图形对齐界面
        /// </summary>
        public static UserControl ShowAlignmentMethod()
        {
            // 使用 HTML 文件而不是字符串
            var htmlPath = Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "AlignmentMethod.html");
            // The page is loaded from an HTML file under MiravikInfo.CurrentPath, so that file
            // must be deployed beside the add-in for the panel to show anything.
            var uc = new WebViewUserControl(htmlPath);

            // 注册处理程序
            uc.RegisterHandler(async (action, payload, id) =>
            {
                // Each case builds the JToken reply for the page's request; every case catches its
                // own exceptions, so a failure is turned into a reply and never leaves the
                // handler.
                switch (action)
                {
                    case "ExecuteAlignment":
                        try
                        {
                            var request = payload;
                            // The whole request is logged on one line before any shape is touched,
                            // which makes the log show exactly which keys the page sent.
                            LogHelper.Info($"[ShapeAlignment] 收到对齐请求：{request?.ToString(Newtonsoft.Json.Formatting.None)}");

                            // The alignment runs through PptStaHandler.Instance.InvokeOnSTA, and
                            // the tuple it returns from ExecuteAlignment comes back here as the
                            // result.
                            var result = PptStaHandler.Instance.InvokeOnSTA(() => ExecuteAlignment(request));
                            // The message from the alignment is shown to the user whatever the
                            // outcome; only the success flag goes back to the page.
                            if (result.success)
                                InfoBox.ShowInfo(result.message);
                            else
                                InfoBox.ShowInfo(result.message);
                            return JToken.FromObject(new { success = result.success });
                        }
                        catch (Exception ex)
                        {
                            // Reached when ExecuteAlignment or the InvokeOnSTA call throws; the
                            // user sees the exception message and the page gets success false.
                            LogHelper.Error($"执行对齐失败: {ex.Message}", ex);
                            InfoBox.ShowInfo($"执行对齐失败: {ex.Message}");
                            return JToken.FromObject(new { success = false });
                        }
                    case "LoadAlignmentMethodSettings":
                        try
                        {
                            // LoadAlignmentMethodSettings does not throw for a missing or
                            // unreadable file, since it falls back to defaults, so this catch
                            // mostly guards the reply building.
                            var settings = LoadAlignmentMethodSettings();
                            // The whole settings object is nested under "settings", so the page
                            // receives either the stored file contents or the built-in defaults.
                            return JToken.FromObject(new { success = true, settings = settings });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"加载对齐方式设置失败: {ex.Message}", ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }
                    case "SaveAlignmentMethodSettings":
                        try
                        {
                            // The page payload is written as it stands;
                            // SaveAlignmentMethodSettings rethrows after logging, so a write error
                            // or a null payload ends in the catch and its message reaches the
                            // page.
                            SaveAlignmentMethodSettings(payload);
                            return JToken.FromObject(new { success = true, message = "设置已保存" });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"保存对齐方式设置失败: {ex.Message}", ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }
                    case "ShowHelp":
                        try
                        {
                            LogHelper.Info("收到ShowHelp请求");
                            // Each help field falls back to an empty string when the payload, the
                            // key or its value is missing, so ShowCtrlHelp always gets three
                            // non-null strings.
                            var helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                            var helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                            var helpContent = payload?["helpContent"]?.Value<string>() ?? "";
                            LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");
                            try
                            {
                                LogHelper.Info("开始执行HelpManager.ShowCtrlHelp");
                                // This inner try keeps a help failure from reaching the outer
                                // catch; both paths end by returning null to the page.
                                Miravik.Mix.HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                LogHelper.Info("HelpManager.ShowCtrlHelp执行完成");
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"执行帮助失败: {ex.Message}", ex);
                            }
                            LogHelper.Info("ShowHelp请求处理完成，返回null");
                            return null; // 不返回数据，避免影响其他功能
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"处理帮助请求失败: {ex.Message}", ex);
                            return null;
                        }
                    default:
                        // Unknown actions get a null reply instead of an error, so the page must
                        // not rely on an answer for actions outside these four.
                        return null;
                }
            });

            return uc;
        }

        /// <summary>
        /// 加载对齐方式设置
        /// </summary>
        private static JObject LoadAlignmentMethodSettings()
        {
            try
            {
                // The settings file lives in a Settings folder under the add-in's current path,
                // the same path SaveAlignmentMethodSettings writes to.
                var configPath = Path.Combine(MiravikInfo.CurrentPath, "Settings", "AlignmentMethodSettings.json");
                if (File.Exists(configPath))
                {
                    // The file is read as UTF-8 to match how SaveAlignmentMethodSettings writes
                    // it; JObject.Parse throws on text that is not a JSON object, and that lands
                    // in the catch below.
                    var json = File.ReadAllText(configPath, System.Text.Encoding.UTF8);
                    // A parsed file is returned as it is and replaces the defaults entirely; keys
                    // absent from the file are not filled in from the default object below.
                    return JObject.Parse(json);
                }
            }
            catch (Exception ex)
            {
                // A read or parse failure is only logged, and control falls through to the
                // defaults, so the page always receives some settings object.
                LogHelper.Error($"加载对齐方式设置失败: {ex.Message}", ex);
            }

            // 返回默认设置
            return new JObject
            {
                ["alignmentType"] = "basic",
                ["basicAlignmentType"] = "classic",
                ["classicAlignmentType"] = "left",
                ["centerAlignmentType"] = "horizontal",
                ["progressiveAlignmentType"] = "edge",
                ["edgeAlignmentType"] = "diagonal",
                ["otherProgressiveAlignmentType"] = "horizontal",
                ["enhancedAlignmentType"] = "waterfall",
                ["waterfallType"] = "rows",
                ["waterfallOptions"] = new JObject
                {
                    ["rows"] = 2,
                    ["cols"] = 2,
                    ["rowsSpacing"] = 10,
                    ["colsSpacing"] = 10
                },
                ["arcOptions"] = new JObject
                {
                    ["start"] = 0,
                    ["end"] = 180,
                    ["radius"] = 100,
                    ["degrees"] = 90,
                    ["clockwise"] = true
                }
            };
        }

        /// <summary>
        /// 保存对齐方式设置
        /// </summary>
        private static void SaveAlignmentMethodSettings(JObject settings)
        {
            try
            {
                // The folder is created on first save, so saving works even before any settings
                // file exists.
                var configPath = Path.Combine(MiravikInfo.CurrentPath, "Settings");
                if (!Directory.Exists(configPath))
                {
                    Directory.CreateDirectory(configPath);
                }

                var filePath = Path.Combine(configPath, "AlignmentMethodSettings.json");
                // Indented formatting keeps the stored file readable; LoadAlignmentMethodSettings
                // parses it either way.
                var json = settings.ToString(Newtonsoft.Json.Formatting.Indented);
                // WriteAllText overwrites any earlier file, so each save replaces the whole stored
                // settings object with the page's payload.
                File.WriteAllText(filePath, json, System.Text.Encoding.UTF8);
                LogHelper.Info("对齐方式设置已保存");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存对齐方式设置失败: {ex.Message}", ex);
                // Rethrowing lets the SaveAlignmentMethodSettings case in the handler report the
                // failure and its message to the page.
                throw;
            }
        }

        /// <summary>
        /// Returns the selection's ShapeRange when PowerPointSelectionGuard.TryGetShapeRange
        /// succeeds and null otherwise, so every caller must check for null before using Count or
        /// indexers.
        /// </summary>
        private static ShapeRange GetAlignmentShapeRange(Selection selection)
        {
            return PowerPointSelectionGuard.TryGetShapeRange(selection, out var shapeRange) ? shapeRange : null;
        }

        /// <summary>
        /// 执行对齐操作
        /// </summary>
        private static (bool success, string message) ExecuteAlignment(JObject data)
        {
            // The flag looks only at progressiveAlignmentType and edgeAlignmentType, not at
            // alignmentType, so any request carrying "edge" and "circleTangent" passes true,
            // whatever alignment is chosen; ordinal comparison makes the match case-sensitive.
            var isCircleTangent =
                string.Equals(Convert.ToString(data?["progressiveAlignmentType"]), "edge", StringComparison.Ordinal) &&
                string.Equals(Convert.ToString(data?["edgeAlignmentType"]), "circleTangent", StringComparison.Ordinal);

            try
            {
                // The scope is created before any shape moves and disposed by the using block
                // after the alignment returns or throws.
                using (var compositeMoveScope = ShapeCompositeMoveScope.Create(
                    PptHandler.Instance.pptApp,
                    null,
                    isCircleTangent))
                {
                    // Results, including failures reported as tuples, pass straight through; only
                    // exceptions matched by IsSelectionRangeException trigger the retry below.
                    return ExecuteAlignmentWithCompositeScope(data, compositeMoveScope);
                }
            }
            catch (Exception ex) when (IsSelectionRangeException(ex))
            {
                // Reached when the first attempt throws an out-of-range error; the warning keeps
                // the original message before the single retry.
                LogHelper.Warning($"[ShapeAlignment] 临时组合后的选区索引失效，已切换为虚拟组合重试：{ex.Message}");

                // The retry always passes true as the third argument, the same value the
                // circle-tangent case uses; an exception in this second attempt is not caught
                // here.
                using (var compositeMoveScope = ShapeCompositeMoveScope.Create(
                    PptHandler.Instance.pptApp,
                    null,
                    true))
                {
                    return ExecuteAlignmentWithCompositeScope(data, compositeMoveScope);
                }
            }
        }

        private static (bool success, string message) ExecuteAlignmentWithCompositeScope(
            JObject data,
            ShapeCompositeMoveScope compositeMoveScope)
        {
            // When the scope reports it cannot run, its ErrorMessage is returned and no shape is
            // moved; a null scope skips this check.
            if (compositeMoveScope != null && !compositeMoveScope.CanExecute)
                return (false, compositeMoveScope.ErrorMessage);

            // ExecuteAlignmentCore moves the selected shapes; the scope is only consulted before
            // and after it.
            var result = ExecuteAlignmentCore(data);
            // Offsets are applied only after a successful core run, so a failed or rejected
            // alignment leaves the virtual-group shapes where they were.
            if (result.success && compositeMoveScope != null)
                compositeMoveScope.ApplyVirtualGroupOffsets();

            LogHelper.Info($"[ShapeAlignment] 执行结果：success={result.success}，message={result.message}，compositeShapes={compositeMoveScope?.HasCompositeShapes == true}");
            // The suffix is added only when the alignment succeeded and the scope reports
            // composite shapes; failures are returned unchanged.
            if (result.success && compositeMoveScope != null && compositeMoveScope.HasCompositeShapes)
                return (true, result.message + "（已按卡片整体处理）");

            return result;
        }

        private static bool IsSelectionRangeException(Exception ex)
        {
            // A null exception yields an empty message, so the text checks below never throw.
            var message = ex?.Message ?? string.Empty;
            // Matches by exception type or by a localized or English "out of range" phrase in the
            // message, compared case-insensitively, since COM errors may arrive as other exception
            // types.
            return ex is ArgumentOutOfRangeException ||
                   message.IndexOf("超出范围", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   message.IndexOf("out of range", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static (bool success, string message) ExecuteAlignmentCore(JObject data)
        {
            // A null payload is refused before any key is read.
            if (data == null) return (false, "未收到参数");
            // Dispatch runs on three levels: alignmentType picks basic, progressive or enhanced, a
            // second key picks the family, and a third key or options object picks the variant.
            var alignmentType = Convert.ToString(data["alignmentType"]) ?? string.Empty;

            if (alignmentType == "basic")
            {
                var basicType = Convert.ToString(data["basicAlignmentType"]) ?? string.Empty;
                if (basicType == "classic")
                {
                    // Convert.ToString on a missing token yields an empty string rather than null,
                    // and ApplyClassicAlignment moves nothing for a value it does not match.
                    var classicType = Convert.ToString(data["classicAlignmentType"]) ?? "left";
                    ApplyClassicAlignment(classicType);
                    return (true, "已完成经典对齐");
                }
                if (basicType == "leftTop")
                {
                    ApplyBasicLeftTopAlignment();
                    return (true, "已完成左顶对齐");
                }
                if (basicType == "center")
                {
                    // The chosen variant is passed through and the same value then picks the
                    // message, so the message matches the branch ApplyCenterAlignment takes.
                    var centerType = Convert.ToString(data["centerAlignmentType"]) ?? "center";
                    ApplyCenterAlignment(centerType);
                    // Any value other than "horizontal" or "vertical" is reported as centre,
                    // matching ApplyCenterAlignment, which applies both alignments in that case.
                    var msg = centerType == "horizontal" ? "已完成居中对齐-水平" : centerType == "vertical" ? "已完成居中对齐-垂直" : "已完成居中对齐-中心";
                    return (true, msg);
                }
                return (false, "未支持的基础对齐选项");
            }

            if (alignmentType == "progressive")
            {
                var progressiveType = Convert.ToString(data["progressiveAlignmentType"]) ?? string.Empty;
                if (progressiveType == "edge")
                {
                    var edgeType = Convert.ToString(data["edgeAlignmentType"]) ?? "diagonal";
                    // Circle tangency has its own try because ApplyCircleTangentAlignment returns
                    // a tuple with its own message, unlike the other edge modes, which return
                    // nothing.
                    if (edgeType == "circleTangent")
                    {
                        try
                        {
                            return ApplyCircleTangentAlignment();
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error($"正圆自由相切对齐执行异常: {ex.Message}", ex);
                            return (false, string.Concat("操作失败: ", ex.Message));
                        }
                    }
                    // Every other edge value is handled by ApplyEdgeAlignment, which treats
                    // anything that is not "horizontal" or "vertical" as diagonal.
                    ApplyEdgeAlignment(edgeType);
                    // The message follows the same three-way split as ApplyEdgeAlignment, so
                    // unknown edge values are reported as the free variant.
                    var msg = edgeType == "horizontal" ? "已完成贴边对齐-水平" : edgeType == "vertical" ? "已完成贴边对齐-垂直" : "已完成贴边对齐-自由";
                    return (true, msg);
                }
                if (progressiveType == "sideEqual")
                {
                    var otherType = Convert.ToString(data["otherProgressiveAlignmentType"]) ?? "horizontal";
                    // ApplyEqualDistribution shows its own warning before returning false, so the
                    // generic failure text here follows that dialog.
                    if (ApplyEqualDistribution(otherType))
                    {
                        var msg = otherType == "horizontal" ? "已完成等距分布-水平" : "已完成等距分布-垂直";
                        return (true, msg);
                    }
                    return (false, "操作失败");
                }
                if (progressiveType == "axisEqual")
                {
                    var otherType = Convert.ToString(data["otherProgressiveAlignmentType"]) ?? "horizontal";
                    // ApplyAxisEqualAlignment needs at least three effective shapes and warns the
                    // user itself when there are fewer.
                    if (ApplyAxisEqualAlignment(otherType))
                    {
                        var msg = otherType == "horizontal" ? "已完成轴心等距对齐-水平" : "已完成轴心等距对齐-垂直";
                        return (true, msg);
                    }
                    return (false, "操作失败");
                }
                return (false, "未支持的递进对齐选项");
            }

            if (alignmentType == "enhanced")
            {
                var enhancedType = Convert.ToString(data["enhancedAlignmentType"]) ?? string.Empty;
                if (enhancedType == "waterfall")
                {
                    var waterfallType = Convert.ToString(data["waterfallType"]) ?? "rows";
                    // A missing or non-object waterfallOptions becomes an empty object, and
                    // ApplyWaterfallDistribution then uses its own defaults of 2 and 10.
                    var waterfallOptions = data["waterfallOptions"] as JObject ?? new JObject();
                    if (ApplyWaterfallDistribution(waterfallType, waterfallOptions))
                    {
                        var msg = waterfallType == "rows" ? "已完成瀑布流分布-指定行数" : "已完成瀑布流分布-指定列数";
                        return (true, msg);
                    }
                    return (false, "操作失败");
                }
                if (enhancedType == "arc")
                {
                    // As with waterfall options, a missing arcOptions object falls back to
                    // ApplyArcDistribution's defaults: radius 100, start 0, end 180, 90 degrees,
                    // clockwise.
                    var arcOptions = data["arcOptions"] as JObject ?? new JObject();
                    if (ApplyArcDistribution(arcOptions))
                    {
                        return (true, "已完成弧形分布");
                    }
                    return (false, "操作失败");
                }
                return (false, "未支持的增强对齐选项");
            }

            // Reached for any alignmentType outside basic, progressive and enhanced, including the
            // empty string from a missing key.
            return (false, "未支持的对齐类型");
        }

        #region 对齐逻辑

        /// <summary>
        /// Aligns every selected shape to one edge of the selection's bounding box; non-shape
        /// selections and unknown types leave everything unchanged.
        /// </summary>
        private static void ApplyClassicAlignment(string classicType)
        {
            var app = PptHandler.Instance.pptApp;
            var selection = app.ActiveWindow.Selection;
            if (selection == null) return;

            // Only a shape selection is handled; text or slide selections return without a
            // message.
            if (selection.Type == PpSelectionType.ppSelectionShapes)
            {
                var shapes = GetAlignmentShapeRange(selection);
                if (shapes == null || shapes.Count == 0) return;

                var slideWidth = app.ActivePresentation.PageSetup.SlideWidth;
                var slideHeight = app.ActivePresentation.PageSetup.SlideHeight;

                // ShapeRange is 1-based, so the bounding box is seeded from item 1 and widened
                // with items 2 onward.
                var minX = shapes[1].Left;
                var maxX = shapes[1].Left + shapes[1].Width;
                var minY = shapes[1].Top;
                var maxY = shapes[1].Top + shapes[1].Height;
                for (var i = 2; i <= shapes.Count; i++)
                {
                    var shape = shapes[i];
                    minX = Math.Min(minX, shape.Left);
                    maxX = Math.Max(maxX, shape.Left + shape.Width);
                    minY = Math.Min(minY, shape.Top);
                    maxY = Math.Max(maxY, shape.Top + shape.Height);
                }

                // Example: lefts 10 and 40 with widths 50 and 30 give maxX 80, so "right" sets
                // Left to 30 and 50 and both right edges land on 80.
                switch ((classicType ?? "left").ToLower())
                {
                    case "left":
                        for (var i = 1; i <= shapes.Count; i++)
                            shapes[i].Left = minX;
                        break;
                    case "right":
                        for (var i = 1; i <= shapes.Count; i++)
                        {
                            var shape = shapes[i];
                            shape.Left = maxX - shape.Width;
                        }
                        break;
                    case "top":
                        for (var i = 1; i <= shapes.Count; i++)
                            shapes[i].Top = minY;
                        break;
                    case "bottom":
                        for (var i = 1; i <= shapes.Count; i++)
                        {
                            var shape = shapes[i];
                            shape.Top = maxY - shape.Height;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Single shape goes to the slide's top-left corner; several shapes are aligned to each
        /// other by left edges, then by top edges.
        /// </summary>
        private static void ApplyBasicLeftTopAlignment()
        {
            var app = PptHandler.Instance.pptApp;
            var selection = app.ActiveWindow.Selection;
            if (selection == null) return;

            // A text or slide selection shows a warning and stops here before any shape is read.
            if (selection.Type != PpSelectionType.ppSelectionShapes)
            {
                // 提示用户选中多个图形
                MessageBox.Show("请选中至少两个图形", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var shapes = GetAlignmentShapeRange(selection);
            // A null range from the guard also returns silently.
            if (shapes == null || shapes.Count == 0) return;

            // 如果只选中一个图形，移到页面左上角
            if (shapes.Count == 1)
            {
                try
                {
                    // Top and Left 0 place the shape at the slide origin, since one shape has
                    // nothing else to align with.
                    var shape = shapes[1];
                    shape.Top = 0;
                    shape.Left = 0;
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"左顶对齐失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return;
            }

            // 多个图形的左顶对齐
            try
            {
                // 按左边缘对齐
                shapes.Align(MsoAlignCmd.msoAlignLefts, MsoTriState.msoFalse);
                
                // 按顶部边缘对齐
                shapes.Align(MsoAlignCmd.msoAlignTops, MsoTriState.msoFalse);
            }
            catch (Exception ex)
            {
                // Align errors are shown in a dialog and not rethrown, so the caller still returns
                // its success message.
                MessageBox.Show($"左顶对齐失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Uses the built-in Align with RelativeTo false, so shapes line up against each other
        /// rather than against the slide.
        /// </summary>
        private static void ApplyCenterAlignment(string centerType)
        {
            var app = PptHandler.Instance.pptApp;
            var selection = app.ActiveWindow.Selection;
            if (selection == null) return;

            if (selection.Type == PpSelectionType.ppSelectionShapes)
            {
                var shapes = GetAlignmentShapeRange(selection);
                if (shapes == null || shapes.Count == 0) return;

                if (centerType == "horizontal")
                {
                    // "horizontal" lines the shapes up in a row by aligning their vertical middles
                    // to a common value.
                    shapes.Align(MsoAlignCmd.msoAlignMiddles, MsoTriState.msoFalse);
                }
                else if (centerType == "vertical")
                {
                    // "vertical" lines the shapes up in a column by aligning their horizontal
                    // centres.
                    shapes.Align(MsoAlignCmd.msoAlignCenters, MsoTriState.msoFalse);
                }
                else // center
                {
                    // 先水平居中，再垂直居中
                    shapes.Align(MsoAlignCmd.msoAlignCenters, MsoTriState.msoFalse);
                    // Any other value applies both alignments in turn, so all centres end at one
                    // point.
                    shapes.Align(MsoAlignCmd.msoAlignMiddles, MsoTriState.msoFalse);
                }
            }
        }

        /// <summary>
        /// Chains shapes edge to edge in selection order: each shape is placed against the one
        /// before it, so the first shape stays put and anchors the chain.
        /// </summary>
        private static void ApplyEdgeAlignment(string mode)
        {
            var app = PptHandler.Instance.pptApp;
            var selection = app.ActiveWindow.Selection;
            if (selection == null) return;

            // An empty selection returns at once; other non-shape selections fall past the shape
            // check and do nothing.
            if (selection.Type == PpSelectionType.ppSelectionNone) return;

            if (selection.Type == PpSelectionType.ppSelectionShapes)
            {
                var shapes = GetAlignmentShapeRange(selection);
                if (shapes == null || shapes.Count == 0) return;

                var totalShapes = shapes.Count;
                // One selected shape can only be chained when it is a group; its items are then
                // chained in group order.
                if (totalShapes == 1)
                {
                    // 单形状为组合，按子形状链式对齐
                    var shape = shapes[1];
                    if (shape != null && shape.Type == MsoShapeType.msoGroup)
                    {
                        try
                        {
                            // Errors while chaining group items are swallowed by the empty catch
                            // below, so the caller still reports success.
                            var gs = shape.GroupItems;
                            var count = gs.Count;
                            // The chain pass runs count times over the group items; each pass
                            // places items 2 to count against the item before them.
                            for (var j = 1; j <= count; j++)
                            {
                                for (var l = 2; l <= count; l++)
                                {
                                    var prev = gs.Item(l - 1);
                                    var cur = gs.Item(l);
                                    if (prev != null && cur != null)
                                    {
                                        // A null mode counts as diagonal and comparison ignores
                                        // case, matching the multi-shape branch below.
                                        if ((mode ?? "diagonal").ToLower() == "horizontal")
                                        {
                                            cur.Top = prev.Top;
                                            cur.Left = prev.Left + prev.Width;
                                        }
                                        else if ((mode ?? "diagonal").ToLower() == "vertical")
                                        {
                                            cur.Top = prev.Top + prev.Height;
                                            cur.Left = prev.Left;
                                        }
                                        else
                                        {
                                            cur.Top = prev.Top + prev.Height;
                                            cur.Left = prev.Left + prev.Width;
                                        }
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        // 单个非组合元素无法进行贴边对齐
                        return;
                    }
                }
                else
                {
                    // 多个形状的贴边对齐 - 链式对齐
                    for (var i = 2; i <= totalShapes; i++)
                    {
                        // Positions written for earlier shapes in this loop are read back for the
                        // next one, so the chain grows from shape 1.
                        var previousShape = shapes[i - 1];
                        var currentShape = shapes[i];
                        
                        if (previousShape != null && currentShape != null)
                        {
                            // Example for diagonal: a previous shape at Left 10, Top 20, width 30,
                            // height 40 puts the current shape's top-left corner at Left 40, Top
                            // 60.
                            if ((mode ?? "diagonal").ToLower() == "horizontal")
                            {
                                // 水平：左边缘贴前一个的右边缘，顶端对齐
                                currentShape.Left = previousShape.Left + previousShape.Width;
                                currentShape.Top = previousShape.Top;
                            }
                            else if ((mode ?? "diagonal").ToLower() == "vertical")
                            {
                                // 垂直对齐：下边缘对齐上边缘
                                currentShape.Top = previousShape.Top + previousShape.Height;
                                currentShape.Left = previousShape.Left;
                            }
                            else
                            {
                                // 斜向对齐：右下角对齐，连成直线
                                currentShape.Top = previousShape.Top + previousShape.Height;
                                // Diagonal places each shape at the previous shape's bottom-right
                                // corner, so all shapes touch at their corners in a stepped line.
                                currentShape.Left = previousShape.Left + previousShape.Width;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Validates that two or more near-circles are selected, then chains them tangent along the
        /// direction from the first circle's centre to the second's.
        /// </summary>
        private static (bool success, string message) ApplyCircleTangentAlignment(CancellationToken cancellationToken = default)
        {
            try
            {
                // Validation returns a user-facing message rather than showing a dialog, and that
                // message goes back as the result.
                var (isValid, errorMessage, shapes) = GetSelectedCirclesWithValidation();
                if (!isValid)
                {
                    return (false, errorMessage);
                }

                var totalShapes = shapes.Count;
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // When the range holds a single group, its items are chained with
                    // ArrangeAnyDirectionForGroup; two items at least are needed.
                    if (totalShapes == 1)
                    {
                        var shape = shapes[1];
                        if (shape != null && shape.Type == MsoShapeType.msoGroup)
                        {
                            var groupItems = shape.GroupItems;
                            if (groupItems.Count < 2)
                            {
                                return (false, "组合内形状数量不足");
                            }
                            cancellationToken.ThrowIfCancellationRequested();
                            // The cancellation token is checked before arranging and again inside
                            // the arranging loops between shapes.
                            ArrangeAnyDirectionForGroup(groupItems, cancellationToken);
                            return (true, "已完成贴边对齐-正圆自由相切");
                        }
                        else
                        {
                            return (false, "单个非组合形状无法进行相切对齐");
                        }
                    }
                    else
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Several selected circles are chained in selection order with
                        // ArrangeAnyDirection.
                        ArrangeAnyDirection(shapes, cancellationToken);
                    }
                    return (true, "已完成贴边对齐-正圆自由相切");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation rethrown by the arranging methods is turned into a failure
                    // tuple here instead of an exception.
                    LogHelper.Info("正圆自由相切对齐操作已取消");
                    return (false, "操作已取消");
                }
                catch(Exception ex)
                {
                    LogHelper.Error($"正圆自由相切对齐执行失败: {ex.Message}", ex);
                    return (false, string.Concat("操作失败: ", ex.Message));
                }
            }
            catch (Exception ex)
            {
                // This outer catch covers exceptions from validation, which happens before the
                // inner try starts.
                LogHelper.Error($"正圆自由相切对齐初始化失败: {ex.Message}", ex);
                return (false, string.Concat("操作失败: ", ex.Message));
            }
        }

        /// <summary>
        /// Distributes three or more shapes so the gaps between neighbours are equal, keeping the
        /// outermost shapes in place; returns false after warning the user when fewer are
        /// available.
        /// </summary>
        private static bool ApplyEqualDistribution(string mode)
        {
            var app = PptHandler.Instance.pptApp;
            var selection = app.ActiveWindow.Selection;
            if (selection == null) return false;

            if (selection.Type == PpSelectionType.ppSelectionShapes)
            {
                var shapes = GetAlignmentShapeRange(selection);
                if (shapes == null || shapes.Count == 0) return false;

                var count = shapes.Count;
                // One selected shape only qualifies when it is a group with at least three items,
                // which are then distributed inside the group.
                if (count == 1)
                {
                    // 单个组合对象的处理
                    var shape = shapes[1];
                    if (shape != null && shape.Type == MsoShapeType.msoGroup)
                    {
                        var gs = shape.GroupItems;
                        var itemCount = gs.Count;
                        // Groups with fewer than three items cannot have two gaps to equalise, so
                        // the user is warned.
                        if (itemCount < 3)
                        {
                            MessageBox.Show("请至少选择三个形状", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return false;
                        }
                        // Group items are copied into a list so the same distribution helpers
                        // serve groups and plain selections.
                        var shapeList = new List<Shape>();
                        for (var j = 1; j <= itemCount; j++)
                        {
                            shapeList.Add(gs.Item(j));
                        }

                        if (mode == "horizontal")
                        {
                            ApplyHorizontalEqualDistribution(shapeList);
                        }
                        else
                        {
                            ApplyVerticalEqualDistribution(shapeList);
                        }
                        return true;
                    }
                    MessageBox.Show("请至少选择三个形状", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // Exactly two shapes have one gap and nothing to equalise, so they are refused
                // with the same warning.
                if (count == 2)
                {
                    // 两个对象不足以等距分布
                    MessageBox.Show("请至少选择三个形状", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                else
                {
                    // 支持三个及以上的处理
                    var shapeList = new List<Shape>();
                    // Shapes are copied in selection order; the helpers sort by position, so
                    // selection order does not affect the result.
                    for (var i = 1; i <= count; i++)
                    {
                        shapeList.Add(shapes[i]);
                    }

                    if (mode == "horizontal")
                    {
                        ApplyHorizontalEqualDistribution(shapeList);
                    }
                    else
                    {
                        ApplyVerticalEqualDistribution(shapeList);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps the shape with the smallest Left and the one with the largest Left in place and
        /// spaces the rest so every gap is equal.
        /// </summary>
        private static void ApplyHorizontalEqualDistribution(List<Shape> shapes)
        {
            var sortedShapes = shapes.OrderBy(s => s.Left).ToList();
            var leftmostLeft = sortedShapes.First().Left;
            var rightmostRight = sortedShapes.Last().Left + sortedShapes.Last().Width;
            var totalWidth = sortedShapes.Sum(s => s.Width);
            // Example: lefts 0, 50, 200 with widths 20, 30, 40 give span 240, total width 90 and
            // gap (240 - 0 - 90) / 2 = 75.
            var gap = (rightmostRight - leftmostLeft - totalWidth) / (sortedShapes.Count - 1);

            var currentPosition = leftmostLeft;
            // Continuing the example, Lefts become 0, 95 and 200, so the last shape still ends at
            // 240.
            foreach (var shape in sortedShapes)
            {
                shape.Left = currentPosition;
                currentPosition += shape.Width + gap;
            }
        }

        /// <summary>
        /// Vertical counterpart of the horizontal distribution: shapes are sorted by Top and the
        /// gaps between bottoms and tops are made equal.
        /// </summary>
        private static void ApplyVerticalEqualDistribution(List<Shape> shapes)
        {
            var sortedShapes = shapes.OrderBy(s => s.Top).ToList();
            var topmostTop = sortedShapes.First().Top;
            var bottommostBottom = sortedShapes.Last().Top + sortedShapes.Last().Height;
            var totalHeight = sortedShapes.Sum(s => s.Height);
            // The far edge is the bottom of the shape with the largest Top; when shapes overlap
            // more than they are spaced, the gap comes out negative and shapes overlap evenly.
            var gap = (bottommostBottom - topmostTop - totalHeight) / (sortedShapes.Count - 1);

            var currentPosition = topmostTop;
            foreach (var shape in sortedShapes)
            {
                shape.Top = currentPosition;
                currentPosition += shape.Height + gap;
            }
        }

        /// <summary>
        /// Puts the centres of three or more shapes on one line at the average centre, then spaces
        /// the centres evenly between the two outermost centres.
        /// </summary>
        private static bool ApplyAxisEqualAlignment(string mode)
        {
            var app = PptHandler.Instance.pptApp;
            var selection = app.ActiveWindow.Selection;
            if (selection == null) return false;

            if (selection.Type == PpSelectionType.ppSelectionShapes)
            {
                var shapes = GetAlignmentShapeRange(selection);
                if (shapes == null || shapes.Count == 0)
                {
                    MessageBox.Show("无法读取当前图形选区，请重新选择图形后再试", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // 选中单个组合时取其子形状
                var effectiveShapes = new List<Shape>();
                // A single selected group is expanded into its items; otherwise each selected
                // shape is used as it stands, groups included.
                if (shapes.Count == 1 && shapes[1].Type == MsoShapeType.msoGroup)
                {
                    foreach (Shape item in shapes[1].GroupItems)
                    {
                        effectiveShapes.Add(item);
                    }
                }
                else
                {
                    foreach (Shape item in shapes)
                    {
                        effectiveShapes.Add(item);
                    }
                }
                // At least three shapes are needed; with two, the even spacing would reproduce
                // their existing positions.
                if (effectiveShapes.Count < 3)
                {
                    MessageBox.Show("请至少选择三个形状", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                if (mode == "horizontal")
                {
                    // Example: centre Ys of 10, 20 and 60 average to 30, so every shape is moved
                    // until its centre Y is 30.
                    var avgCenterY = effectiveShapes.Average(s => s.Top + s.Height / 2);
                    foreach (var shape in effectiveShapes)
                    {
                        shape.Top = avgCenterY - shape.Height / 2;
                    }
                    // Sorting by centre X after the vertical move keeps the left-to-right order of
                    // the shapes.
                    var sortedShapes = effectiveShapes.OrderBy(s => s.Left + s.Width / 2).ToList();
                    var firstCenterX = sortedShapes.First().Left + sortedShapes.First().Width / 2;
                    var lastCenterX = sortedShapes.Last().Left + sortedShapes.Last().Width / 2;
                    // Example: centre Xs 10, 30 and 100 give spacing (100 - 10) / 2 = 45, so the
                    // centres become 10, 55 and 100.
                    var spacing = (lastCenterX - firstCenterX) / (sortedShapes.Count - 1);
                    
                    for (var i = 0; i < sortedShapes.Count; i++)
                    {
                        // Left is derived from the target centre minus half the width, so shapes
                        // of different widths share the same centre spacing.
                        sortedShapes[i].Left = firstCenterX + spacing * i - sortedShapes[i].Width / 2;
                    }
                }
                else
                {
                    // Vertical mode mirrors the horizontal one: centres are first lined up on the
                    // average centre X, then spaced evenly top to bottom.
                    var avgCenterX = effectiveShapes.Average(s => s.Left + s.Width / 2);
                    foreach (var shape in effectiveShapes)
                    {
                        shape.Left = avgCenterX - shape.Width / 2;
                    }
                    var sortedShapes = effectiveShapes.OrderBy(s => s.Top + s.Height / 2).ToList();
                    var firstCenterY = sortedShapes.First().Top + sortedShapes.First().Height / 2;
                    var lastCenterY = sortedShapes.Last().Top + sortedShapes.Last().Height / 2;
                    var spacing = (lastCenterY - firstCenterY) / (sortedShapes.Count - 1);
                    
                    for (var i = 0; i < sortedShapes.Count; i++)
                    {
                        sortedShapes[i].Top = firstCenterY + spacing * i - sortedShapes[i].Height / 2;
                    }
                }
                
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lays the selected shapes out row-major or column-major in selection order, with shape 1
        /// as the fixed anchor; errors are shown in a dialog and return false.
        /// </summary>
        private static bool ApplyWaterfallDistribution(string waterfallType, JObject options)
        {
            try
            {
                var app = PptHandler.Instance.pptApp;
                var selection = app.ActiveWindow.Selection;
                if (selection.Type != PpSelectionType.ppSelectionShapes)
                {
                    MessageBox.Show("请先选中图形", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                var myshape = GetAlignmentShapeRange(selection);
                // A null range makes this line throw, and the catch below turns that into a dialog
                // and false.
                var n = myshape.Count;
                // In column mode "rows" holds the column count; both counts default to 2 and both
                // spacings to 10.
                var rows = waterfallType == "rows" ? (options["rows"]?.Value<int>() ?? 2) : (options["cols"]?.Value<int>() ?? 2);
                var spacing = waterfallType == "rows" ? (options["rowsSpacing"]?.Value<float>() ?? 10f) : (options["colsSpacing"]?.Value<float>() ?? 10f);

                // Fewer shapes than the requested count cannot fill the first line, so the user is
                // warned.
                if (n < rows)
                {
                    MessageBox.Show("多来几个图形再试试吧←_←", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // Shape 1 is never moved or resized; every other shape is placed from shapes that
                // come before it.
                for (var i = 2; i <= n; i++)
                {
                    var nowshape = myshape[i];
                    // Locking the aspect ratio makes the Height or Width assignments below scale
                    // the other side too, keeping each shape's proportions.
                    if (nowshape.LockAspectRatio == MsoTriState.msoFalse)
                    {
                        nowshape.LockAspectRatio = MsoTriState.msoTrue;
                    }

                    if (waterfallType == "rows")
                    {
                        if (i > rows)
                        {
                            // For i beyond the first line, (i - 1) % rows gives the slot; 0 means
                            // the first slot of a new line. Example with rows 2: shape 3 gives 0,
                            // shape 4 gives 1.
                            var rightrow = (i - 1) % rows;
                            if (rightrow == 0)
                            {
                                // The first slot of each later line takes shape 1's height and
                                // top, so every line starts level with the anchor.
                                nowshape.Height = myshape[1].Height;
                                nowshape.Top = myshape[1].Top;
                            }
                            else
                            {
                                // Other slots take the height of the first-line shape in that slot
                                // and sit below the first-line shape of the slot before it, plus
                                // spacing.
                                nowshape.Height = myshape[rightrow + 1].Height;
                                nowshape.Top = myshape[rightrow].Top + myshape[rightrow].Height + spacing;
                            }
                            // Each later shape goes to the right of the shape exactly one line
                            // earlier, plus spacing. Example with rows 2: shape 4 sits right of
                            // shape 2.
                            nowshape.Left = myshape[i - rows].Left + myshape[i - rows].Width + spacing;
                        }
                        else
                        {
                            // Shapes 2 to rows fill the first line, stacked under the previous
                            // shape at shape 1's left edge.
                            nowshape.Left = myshape[1].Left;
                            nowshape.Top = myshape[i - 1].Top + myshape[i - 1].Height + spacing;
                        }
                    }
                    else // cols
                    {
                        // Column mode is the same scheme with axes swapped: widths and lefts come
                        // from the first line, tops from the shape one line earlier.
                        if (i > rows)
                        {
                            var rightrow = (i - 1) % rows;
                            if (rightrow == 0)
                            {
                                nowshape.Width = myshape[1].Width;
                                nowshape.Left = myshape[1].Left;
                            }
                            else
                            {
                                nowshape.Width = myshape[rightrow + 1].Width;
                                nowshape.Left = myshape[rightrow].Left + myshape[rightrow].Width + spacing;
                            }
                            nowshape.Top = myshape[i - rows].Top + myshape[i - rows].Height + spacing;
                        }
                        else
                        {
                            // First-line shapes in column mode are placed left to right after the
                            // previous shape, level with shape 1's top.
                            nowshape.Left = myshape[i - 1].Left + myshape[i - 1].Width + spacing;
                            nowshape.Top = myshape[1].Top;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // A zero count throws on the modulo above and also ends here, as do COM errors
                // while setting sizes.
                MessageBox.Show($"瀑布流分布失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Places the selected shapes' centres on a circle around the slide centre between a start
        /// and an end angle; a single shape is duplicated and the pair placed on the arc.
        /// </summary>
        private static bool ApplyArcDistribution(JObject options)
        {
            try
            {
                var app = PptHandler.Instance.pptApp;
                var selection = app.ActiveWindow.Selection;
                if (selection.Type != PpSelectionType.ppSelectionShapes)
                {
                    MessageBox.Show("请先选中图形", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                var shapes = GetAlignmentShapeRange(selection);
                // modory holds half the slide width and serves as the circle's x centre; modorx
                // holds half the slide height and serves as its y centre.
                var modory = (float)app.ActivePresentation.PageSetup.SlideWidth / 2;
                var modorx = (float)app.ActivePresentation.PageSetup.SlideHeight / 2;
                // Each option falls back to its default when missing: radius 100, start 0, end
                // 180, single-shape span 90, clockwise true.
                var r = options["radius"]?.Value<float>() ?? 100f;
                var startdegree = options["start"]?.Value<float>() ?? 0f;
                var enddegree = options["end"]?.Value<float>() ?? 180f;
                var radian = options["degrees"]?.Value<float>() ?? 90f;
                var direction = options["clockwise"]?.Value<bool>() ?? true;

                if (shapes.Count > 1)
                {
                    var n = shapes.Count;
                    // The angle step spreads n shapes evenly from start to end. Example: start 0,
                    // end 180 with three shapes gives a step of 90, so angles 0, 90 and 180.
                    var startdegreeone = (enddegree - startdegree) / (n - 1);
                    for (var i = 0; i < n; i++)
                    {
                        var degree = startdegree + startdegreeone * i;
                        if (direction == false)
                        {
                            // With clockwise false the angles run backwards from start plus 360.
                            // Example: step 90 gives 360, 270, 180, putting the middle shape below
                            // the centre instead of above.
                            degree = startdegree + 360 - startdegreeone * i;
                        }
                        // x is centre minus cos times r and y is centre minus sin times r; since
                        // slide y grows downward, angle 0 is left of centre and 90 above it.
                        var x = modory - (Math.Cos(degree * Math.PI / 180) * r);
                        var y = modorx - (Math.Sin(degree * Math.PI / 180) * r);
                        shapes[i + 1].Left = (float)x - shapes[i + 1].Width / 2;
                        shapes[i + 1].Top = (float)y - shapes[i + 1].Height / 2;
                    }
                }
                else
                {
                    var enddegreeone = startdegree + radian;
                    // The single shape is duplicated before any move, so the copy keeps the
                    // original's size; the original takes the start angle and the copy start plus
                    // degrees.
                    var a = shapes[1].Duplicate()[1];
                    if (direction == false)
                    {
                        // Counterclockwise the copy goes to start plus 360 minus degrees. Example:
                        // start 0 and degrees 90 give 270, below the centre.
                        enddegreeone = startdegree + 360 - radian;
                    }
                    var x1 = modory - (Math.Cos(startdegree * Math.PI / 180) * r);
                    var y1 = modorx - (Math.Sin(startdegree * Math.PI / 180) * r);
                    shapes[1].Left = (float)x1 - shapes[1].Width / 2;
                    shapes[1].Top = (float)y1 - shapes[1].Height / 2;

                    var x2 = modory - (Math.Cos(enddegreeone * Math.PI / 180) * r);
                    var y2 = modorx - (Math.Sin(enddegreeone * Math.PI / 180) * r);
                    a.Left = (float)x2 - a.Width / 2;
                    a.Top = (float)y2 - a.Height / 2;
                    // Only the copy is left selected after placement.
                    a.Select(MsoTriState.msoTrue);
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"弧形分布失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when every non-null item passes IsCircle; any exception while reading
        /// items counts as not circles.
        /// </summary>
        private static bool ValidateShapesAreCircles(ShapeRange range, float tolerance = 5.0f)
        {
            try
            {
                for (var i = 1; i <= range.Count; i++)
                {
                    var shape = range[i];

                    // Null items are skipped rather than rejected.
                    if (shape != null && !IsCircle(shape, tolerance))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts auto shapes whose width and height differ by at most the tolerance; other shape
        /// types are rejected. Example with tolerance 5: 100 by 104 passes, 100 by 106 fails.
        /// </summary>
        private static bool IsCircle(Shape shape, float tolerance = 5.0f)
        {
            if (shape == null)
            {
                return false;
            }

            if (shape.Type == MsoShapeType.msoAutoShape)
            {
                try
                {
                    // An oval is judged on its width-height difference alone, and a failing oval
                    // returns false here without reaching the check below.
                    if (shape.AutoShapeType == MsoAutoShapeType.msoShapeOval)
                    {
                        return Math.Abs(shape.Width - shape.Height) <= tolerance;
                    }
                    // Rectangles are rejected even when square.
                    if (shape.AutoShapeType == MsoAutoShapeType.msoShapeRectangle)
                    {
                        return false;
                    }
                }
                catch
                {
                }
            }
            // Other auto shape types, and ovals or rectangles whose AutoShapeType read threw, pass
            // when they are near-square.
            if (shape.Type == MsoShapeType.msoAutoShape)
            {
                return Math.Abs(shape.Width - shape.Height) <= tolerance;
            }
            return false;
        }

        private static float CenterX(Shape shape)
        {
            return shape.Left + shape.Width / 2f;
        }

        private static float CenterY(Shape shape)
        {
            return shape.Top + shape.Height / 2f;
        }

        /// <summary>
        /// Radius is taken from width only, so a near-circle accepted by IsCircle with a slightly
        /// different height is treated as Width / 2 across.
        /// </summary>
        private static float Radius(Shape shape)
        {
            return shape.Width / 2f;
        }

        /// <summary>
        /// Moves s2 along the line between the two centres by dx and dy scaled with (r1 + r2 -
        /// distance) / distance; s1 is not moved.
        /// </summary>
        private static void MakeTangent(Shape s1, Shape s2)
        {
            var c1x = CenterX(s1);
            var c1y = CenterY(s1);
            var r1 = Radius(s1);

            var c2x = CenterX(s2);
            var c2y = CenterY(s2);
            var r2 = Radius(s2);

            var dx = c2x - c1x;
            var dy = c2y - c1y;
            var distance = (float)Math.Sqrt(dx * dx + dy * dy);

            // A zero distance is replaced by 0.01 so the scale division stays finite when the
            // centres coincide.
            if (distance == 0)
            {
                distance = 0.01f;
            }

            var scale = (r1 + r2 - distance) / distance;
            s2.Left -= dx * scale;
            s2.Top -= dy * scale;
        }

        /// <summary>
        /// Chains circles in range order along one fixed direction, the unit vector from the first
        /// centre to the second, so each circle touches the previous one.
        /// </summary>
        private static void ArrangeAnyDirection(ShapeRange range, CancellationToken cancellationToken = default)
        {
            if (range.Count < 2)
            {
                return;
            }

            try
            {
                var firstCircle = range[1];
                var c1x = CenterX(firstCircle);
                var c1y = CenterY(firstCircle);

                var secondCircle = range[2];
                var c2x = CenterX(secondCircle);
                var c2y = CenterY(secondCircle);

                var dx = c2x - c1x;
                var dy = c2y - c1y;
                var distance = (float)Math.Sqrt(dx * dx + dy * dy);

                // Coincident first and second centres give no direction, so nothing is moved.
                if (distance == 0)
                {
                    return;
                }

                // The direction is computed once from the original positions and reused for every
                // pair, so the chain is straight.
                var unitX = dx / distance;
                var unitY = dy / distance;

                // Each circle is placed from the previous circle's updated position, so circle 2
                // moves first and later ones follow it.
                for (var i = 2; i <= range.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var c1 = range[i - 1];
                    var c2 = range[i];

                    var r1 = Radius(c1);
                    var r2 = Radius(c2);
                    var totalDistance = r1 + r2;

                    // Example: circle 1 centred at (0,0) with radius 10 and circle 2 at (30,40)
                    // with radius 5 give unit (0.6, 0.8) and distance 15, so circle 2's new centre
                    // is (9,12).
                    var newC2x = CenterX(c1) + unitX * totalDistance;
                    var newC2y = CenterY(c1) + unitY * totalDistance;

                    // Left and Top use the width radius for both axes; in the example they become
                    // 4 and 7.
                    c2.Left = newC2x - r2;
                    c2.Top = newC2y - r2;
                }
            }
            catch (OperationCanceledException)
            {
                LogHelper.Info("任意方向排列操作已取消");
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"任意方向排列失败: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Same chaining as ArrangeAnyDirection over a group's items, with null items skipped; a
        /// null first or second item stops before any move.
        /// </summary>
        private static void ArrangeAnyDirectionForGroup(GroupShapes groupShapes, CancellationToken cancellationToken = default)
        {
            if (groupShapes.Count < 2)
            {
                return;
            }

            try
            {
                var firstShape = groupShapes[1];
                var secondShape = groupShapes[2];

                // Without both reference items there is no direction to chain along.
                if (firstShape == null || secondShape == null)
                {
                    return;
                }

                var c1x = CenterX(firstShape);
                var c1y = CenterY(firstShape);

                var c2x = CenterX(secondShape);
                var c2y = CenterY(secondShape);

                var dx = c2x - c1x;
                var dy = c2y - c1y;
                var distance = (float)Math.Sqrt(dx * dx + dy * dy);

                if (distance == 0)
                {
                    return;
                }

                var unitX = dx / distance;
                var unitY = dy / distance;

                for (var i = 2; i <= groupShapes.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var c1 = groupShapes[i - 1];
                    var c2 = groupShapes[i];

                    // A null item is skipped, and the next item is then placed from that null
                    // neighbour's slot only if both are present, so the chain does not advance
                    // across it.
                    if (c1 != null && c2 != null)
                    {
                        var r1 = Radius(c1);
                        var r2 = Radius(c2);
                        var totalDistance = r1 + r2;

                        var newC2x = CenterX(c1) + unitX * totalDistance;
                        var newC2y = CenterY(c1) + unitY * totalDistance;

                        c2.Left = newC2x - r2;
                        c2.Top = newC2y - r2;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                LogHelper.Info("GroupShapes任意方向排列操作已取消");
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"GroupShapes任意方向排列失败: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Lines circles up in a row in range order, each butting against the previous one's right
        /// edge and centred on the first circle's centre Y.
        /// </summary>
        private static void ArrangeHorizontal(ShapeRange range, CancellationToken cancellationToken = default)
        {
            try
            {
                var firstCircle = range[1];
                var centerY = CenterY(firstCircle);
                var startX = range[1].Left + range[1].Width;

                for (var i = 2; i <= range.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var circle = range[i];
                    circle.Top = centerY - circle.Height / 2;
                    circle.Left = startX;
                    // startX advances by each circle's width, so the row follows the actual
                    // widths. Example: first right edge 50, widths 20 and 30 give Lefts 50 and 70.
                    startX += circle.Width;
                }
            }
            catch (OperationCanceledException)
            {
                LogHelper.Info("水平排列操作已取消");
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"水平排列失败: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Group-item version of ArrangeHorizontal; null items are skipped without advancing
        /// startX.
        /// </summary>
        private static void ArrangeHorizontalForGroup(GroupShapes groupShapes, CancellationToken cancellationToken = default)
        {
            try
            {
                var firstShape = groupShapes[1];
                var centerY = CenterY(firstShape);
                var startX = groupShapes[1].Left + groupShapes[1].Width;

                for (var i = 2; i <= groupShapes.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var shape = groupShapes[i];
                    if (shape != null)
                    {
                        shape.Top = centerY - shape.Height / 2;
                        shape.Left = startX;
                        startX += shape.Width;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                LogHelper.Info("GroupShapes水平排列操作已取消");
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"GroupShapes水平排列失败: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Stacks circles in range order, each below the previous one and centred on the first
        /// circle's centre X.
        /// </summary>
        private static void ArrangeVertical(ShapeRange range, CancellationToken cancellationToken = default)
        {
            try
            {
                var firstCircle = range[1];
                var centerX = CenterX(firstCircle);
                var startY = range[1].Top + range[1].Height;

                for (var i = 2; i <= range.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var circle = range[i];
                    circle.Left = centerX - circle.Width / 2;
                    circle.Top = startY;
                    startY += circle.Height;
                }
            }
            catch (OperationCanceledException)
            {
                LogHelper.Info("垂直排列操作已取消");
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"垂直排列失败: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Group-item version of ArrangeVertical; null items are skipped without advancing startY.
        /// </summary>
        private static void ArrangeVerticalForGroup(GroupShapes groupShapes, CancellationToken cancellationToken = default)
        {
            try
            {
                var firstShape = groupShapes[1];
                var centerX = CenterX(firstShape);
                var startY = groupShapes[1].Top + groupShapes[1].Height;

                for (var i = 2; i <= groupShapes.Count; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var shape = groupShapes[i];
                    if (shape != null)
                    {
                        shape.Left = centerX - shape.Width / 2;
                        shape.Top = startY;
                        startY += shape.Height;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                LogHelper.Info("GroupShapes垂直排列操作已取消");
                throw;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"GroupShapes垂直排列失败: {ex.Message}", ex);
                throw;
            }
        }

        /// <summary>
        /// Returns the selected range only when it holds two or more shapes that all pass IsCircle;
        /// otherwise returns a message for the caller to show and a null range.
        /// </summary>
        private static (bool isValid, string errorMessage, ShapeRange shapes) GetSelectedCirclesWithValidation()
        {
            var app = PptHandler.Instance.pptApp;
            var selection = app.ActiveWindow.Selection;

            if (selection == null)
            {
                return (false, "无法获取选择对象", null);
            }

            if (selection.Type == PpSelectionType.ppSelectionNone)
            {
                return (false, "操作失败，请选择至少两个正圆", null);
            }

            if (selection.Type == PpSelectionType.ppSelectionShapes)
            {
                if (!PowerPointSelectionGuard.TryGetShapeRange(selection, out ShapeRange shapes) || shapes.Count == 0)
                {
                    return (false, "操作失败，请选择至少两个正圆", null);
                }

                // One selected shape is refused here, so the caller's single-group branch is not
                // reached through this validation.
                if (shapes.Count < 2)
                {
                    return (false, "操作失败，请选择至少两个正圆", null);
                }

                // Circle validation uses a width-height tolerance of 5, so slightly stretched
                // ovals still count.
                if (!ValidateShapesAreCircles(shapes, tolerance: 5.0f))
                {
                    return (false, "请选择正圆", null);
                }

                return (true, "", shapes);
            }

            return (false, "操作失败，请选择至少两个正圆", null);
        }

        /// <summary>
        /// Applies the same checks as GetSelectedCirclesWithValidation but shows each message in a
        /// dialog and returns null on failure.
        /// </summary>
        private static ShapeRange GetSelectedCircles()
        {
            var app = PptHandler.Instance.pptApp;
            var selection = app.ActiveWindow.Selection;

            if (selection == null)
            {
                return null;
            }

            if (selection.Type == PpSelectionType.ppSelectionNone)
            {
                MessageBox.Show("操作失败，请选择至少两个正圆", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }

            if (selection.Type == PpSelectionType.ppSelectionShapes)
            {
                if (!PowerPointSelectionGuard.TryGetShapeRange(selection, out ShapeRange shapes) || shapes.Count == 0)
                {
                    MessageBox.Show("操作失败，请选择至少两个正圆", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }

                if (shapes.Count < 2)
                {
                    MessageBox.Show("操作失败，请选择至少两个正圆", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }

                if (!ValidateShapesAreCircles(shapes, tolerance: 5.0f))
                {
                    MessageBox.Show("请选择正圆", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }

                return shapes;
            }

            MessageBox.Show("操作失败，请选择至少两个正圆", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }

        /// <summary>
        /// Chains group items in a straight row or column in index order, each butting against the
        /// previous one and centred on the first item's axis; any error is swallowed.
        /// </summary>
        private static void ApplyLinearAlignment(GroupShapes groupShapes, string mode)
        {
            try
            {
                var shapeCount = groupShapes.Count;
                if (shapeCount < 2) return;

                if (mode == "horizontal")
                {
                    var firstShape = groupShapes[1];
                    var firstCenterY = firstShape.Top + firstShape.Height / 2;

                    // The loop places item i + 1 from item i, so positions written in one step
                    // feed the next.
                    for (var i = 1; i < shapeCount; i++)
                    {
                        var current = groupShapes[i];
                        var next = groupShapes[i + 1];

                        var currentRadius = current.Width / 2;
                        var nextRadius = next.Width / 2;

                        var newCenterY = firstCenterY;
                        // Every item is centred on the first item's centre Y, not the previous
                        // item's.
                        next.Top = newCenterY - next.Height / 2;

                        var newLeft = current.Left + current.Width;
                        next.Left = newLeft;
                    }
                }
                else if (mode == "vertical")
                {
                    var firstShape = groupShapes[1];
                    var firstCenterX = firstShape.Left + firstShape.Width / 2;

                    for (var i = 1; i < shapeCount; i++)
                    {
                        var current = groupShapes[i];
                        var next = groupShapes[i + 1];

                        var currentRadius = current.Height / 2;
                        var nextRadius = next.Height / 2;

                        var newCenterX = firstCenterX;
                        next.Left = newCenterX - next.Width / 2;

                        var newTop = current.Top + current.Height;
                        next.Top = newTop;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// ShapeRange version of the group overload with the same row or column chaining; errors
        /// are swallowed.
        /// </summary>
        private static void ApplyLinearAlignment(ShapeRange range, string mode)
        {
            try
            {
                var shapeCount = range.Count;
                if (shapeCount < 2) return;

                if (mode == "horizontal")
                {
                    var firstShape = range[1];
                    var firstCenterY = firstShape.Top + firstShape.Height / 2;

                    for (var i = 1; i < shapeCount; i++)
                    {
                        var current = range[i];
                        var next = range[i + 1];

                        var currentRadius = current.Width / 2;
                        var nextRadius = next.Width / 2;

                        var newCenterY = firstCenterY;
                        next.Top = newCenterY - next.Height / 2;

                        var newLeft = current.Left + current.Width;
                        next.Left = newLeft;
                    }
                }
                else if (mode == "vertical")
                {
                    var firstShape = range[1];
                    var firstCenterX = firstShape.Left + firstShape.Width / 2;

                    for (var i = 1; i < shapeCount; i++)
                    {
                        var current = range[i];
                        var next = range[i + 1];

                        var currentRadius = current.Height / 2;
                        var nextRadius = next.Height / 2;

                        var newCenterX = firstCenterX;
                        next.Left = newCenterX - next.Width / 2;

                        var newTop = current.Top + current.Height;
                        next.Top = newTop;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Makes cur touch prev as circles by moving cur along the line between their centres;
        /// "horizontal" and "vertical" return at once, and any error is swallowed.
        /// </summary>
        private static void ApplyCircleEdgeToShapes(Shape prev, Shape cur, string mode)
        {
            try
            {
                // Only the free mode moves anything; the two axis modes leave both shapes where
                // they are.
                if (mode == "horizontal" || mode == "vertical")
                    return;

                var r0 = prev.Width / 2f;
                var r1 = cur.Width / 2f;

                var x0 = prev.Left;
                var x1 = cur.Left;
                var y0 = prev.Top;
                var y1 = cur.Top;

                // dx and dy run from prev's centre to cur's, with each radius taken from width and
                // applied to both axes.
                var dx = x1 + r1 - x0 - r0;
                var dy = y1 + r1 - y0 - r0;
                var dDloop = r0 + r1;

                // When the centres share an x or a y value the shapes are snapped along that axis,
                // which also keeps the general branch from dividing by a zero dy.
                if ((r1 + x1 == r0 + x0) || (r1 + y1 == r0 + y0))
                {
                    if (r1 + x1 == r0 + x0 && r1 + y1 < r0 + y0)
                    {
                        // Same x with cur above: cur's bottom is set to prev's top. Below: cur's
                        // top goes to prev's bottom.
                        cur.Top = y0 - 2f * r1;
                    }
                    else if (r1 + x1 == r0 + x0 && r1 + y1 > r0 + y0)
                    {
                        cur.Top = y0 + 2f * r0;
                    }
                    else if (r1 + y1 == r0 + y0 && r1 + x1 < r0 + x0)
                    {
                        cur.Left = x0 - 2f * r1;
                    }
                    else if (r1 + y1 == r0 + y0 && r1 + x1 > r0 + x0)
                    {
                        cur.Left = x0 + 2f * r0;
                    }
                    else if (r1 + y1 == r0 + y0 && r1 + x1 == r0 + x0)
                    {
                        // Coincident centres have no direction, so cur is put to the right of prev
                        // at the same top.
                        cur.Left = x0 + 2f * r0;
                        cur.Top = y0;
                    }
                }
                else
                {
                    // Example: prev radius 10 at Left 0, Top 0 and cur radius 10 at Left 30, Top
                    // 40 give dx 30, dy 40, distance 50, ddy 24 and ddx 18, so cur ends at Left
                    // 12, Top 16 and the centres are 20 apart.
                    var ddy = (float)((Math.Sqrt(dx * dx + dy * dy) - dDloop) * dy / Math.Sqrt(dx * dx + dy * dy));
                    var ddx = dx * ddy / dy;

                    cur.Left = cur.Left - ddx;
                    cur.Top = cur.Top - ddy;
                }
            }
            catch
            {
            }
        }

        #endregion
    }
}
