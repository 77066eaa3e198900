/*
 * Hosts a web-based rotation panel and acts on the current PowerPoint selection or a JSON settings
 * file. It loads an HTML page, routes the page's named messages to handlers and returns JSON
 * replies. Rotation commands and angle reads run on the STA thread through PptStaHandler, while
 * the settings and help messages run directly. ExecuteRotation picks one of several routines from
 * the payload: even spacing of angles, random angles, one fixed angle, or rotated duplicates. Each
 * routine reads the active window's selection, converts it through PowerPointSelectionGuard, and
 * returns a success flag with a message. Settings are stored in Settings/RotationSettings.json
 * under the program path, with built-in defaults when that file is absent or cannot be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Core;
using Newtonsoft.Json.Linq;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.PowerPoint.Common;

namespace Miravik.PowerPoint.Component
{
    /// <summary>
    /// 形状旋转组件
    /// </summary>
    public class ShapeRotation
    {   

        /// <summary>
        /// 显示形状旋转相关功能
        /// </summary>
        public static UserControl ShowRotationRelated()
        {
            // The page path is built from MiravikInfo.CurrentPath, so the HTML must sit in a
            // PPTHtml folder beside the running program.
            var webViewControl = new WebViewUserControl(Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "RotationRelated.html"));
            
            // 注册消息处理器
            webViewControl.RegisterHandler(async (action, payload, id) =>
            {
                // Each branch returns a JToken reply to the page, and messages the switch does not
                // name fall to default and get null.
                switch (action)
                {
                    case "ExecuteRotation":
                        // Exceptions that escape the STA call are caught here, so the page still
                        // gets success false and the user sees the error text.
                        try
                        {
                            // 在 STA 线程执行 PowerPoint 旋转操作
                            var result = PptStaHandler.Instance.InvokeOnSTA(() => ExecuteRotation(payload));
                            
                            // 在UI线程显示提示框
                            if (result.Item1)
                            {
                                // Both outcomes show the same message tuple item; the page learns
                                // which outcome occurred only from the success field below.
                                InfoBox.ShowInfo(result.Item2);
                            }
                            else
                            {
                                InfoBox.ShowInfo(result.Item2);
                            }
                            
                            return JToken.FromObject(new { success = result.Item1 });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("执行旋转失败: " + ex.Message, ex);
                            InfoBox.ShowInfo("执行旋转失败: " + ex.Message);
                            return JToken.FromObject(new { success = false });
                        }

                    // The angle is read on the STA thread because it touches the PowerPoint
                    // selection object.
                    case "GetCurrentShapeAngle":
                        try
                        {
                            // 在 STA 线程获取当前形状角度
                            var result = PptStaHandler.Instance.InvokeOnSTA(() => GetCurrentShapeAngle());
                            return JToken.FromObject(new { success = result.Item1, angle = result.Item2 });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("获取当前形状角度失败: " + ex.Message, ex);
                            // On failure the reply keeps the same shape as a success, with angle
                            // 0, so the page can read both fields either way.
                            return JToken.FromObject(new { success = false, angle = 0f });
                        }

                    case "LoadRotationSettings":
                        try
                        {
                            // LoadRotationSettings catches its own errors and returns defaults, so
                            // this catch is reached only if building the reply throws.
                            var settings = LoadRotationSettings();
                            return JToken.FromObject(new { success = true, data = settings });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("加载旋转设置失败: " + ex.Message, ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    case "SaveRotationSettings":
                        try
                        {
                            // The payload JObject is written as-is, so whatever keys the page
                            // sends become the stored settings.
                            SaveRotationSettings(payload);
                            return JToken.FromObject(new { success = true, message = "设置已保存" });
                        }
                        catch (Exception ex)
                        {
                            // SaveRotationSettings logs and rethrows, so a write failure is logged
                            // again here and its message is sent back to the page.
                            LogHelper.Error("保存旋转设置失败: " + ex.Message, ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    case "ShowHelp":
                        try
                        {
                            LogHelper.Info($"收到ShowHelp请求");
                            
                            // 获取帮助参数
                            string helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                            // Missing keys or a null payload become empty strings through the
                            // null-conditional chain, so HelpManager never receives null.
                            string helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                            string helpContent = payload?["helpContent"]?.Value<string>() ?? "";
                            
                            LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");
                            
                            // An inner try keeps a failure inside HelpManager from reaching the
                            // outer catch; both paths end by returning null.
                            try
                            {
                                LogHelper.Info($"开始执行HelpManager.ShowCtrlHelp");
                                HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                LogHelper.Info($"HelpManager.ShowCtrlHelp执行完成");
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"执行帮助失败: {ex.Message}", ex);
                            }
                            
                            LogHelper.Info($"ShowHelp请求处理完成，返回null");
                            // Help replies carry no data; the page gets null just as it does for
                            // an unknown action.
                            return null;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("处理帮助请求失败: " + ex.Message, ex);
                            return null;
                        }

                    default:
                        return null;
                }
            });

            // The handler is registered before the control is returned, so messages the page sends
            // after loading are handled.
            return webViewControl;
        }

        /// <summary>
        /// 获取当前选中形状的角度
        /// </summary>
        public static (bool success, float angle) GetCurrentShapeAngle()
        {
            try
            {
                // Selection comes from the active window, so with no open window this throws and
                // the catch returns (false, 0).
                var selection = PptHandler.Instance.pptApp.ActiveWindow.Selection;
                
                LogHelper.Info($"选择类型: {selection.Type}");
                
                if (selection.Type == PpSelectionType.ppSelectionNone)
                {
                    LogHelper.Warning("没有选中任何形状");
                    return (false, 0);
                }

                // TryGetShapeRange can fail for selection kinds that are not plain shapes; the
                // caller then gets (false, 0).
                if (!PowerPointSelectionGuard.TryGetShapeRange(selection, out var shapes))
                {
                    LogHelper.Warning("无法读取当前图形选区");
                    return (false, 0);
                }
                int count = shapes.Count;
                LogHelper.Info($"形状数量: {count}");
                
                if (count > 0)
                {
                    // PowerPoint collections are 1-based, so index 1 is the first selected shape;
                    // with several shapes selected, only that one's angle is reported.
                    float angle = shapes[1].Rotation;
                    // The loops below bring any value into 0 up to but not including 360, for
                    // example -30 becomes 330 and 725 becomes 5.
                    LogHelper.Info($"第一个形状的角度: {angle}");
                    
                    // 标准化角度到0-360范围
                    while (angle < 0) angle += 360;
                    while (angle >= 360) angle -= 360;
                    
                    return (true, angle);
                }
                else
                {
                    LogHelper.Warning("形状数量为0");
                }

                return (false, 0);
            }
            catch (Exception ex)
            {
                LogHelper.Error("获取当前形状角度失败: " + ex.Message, ex);
                return (false, 0);
            }
        }



        /// <summary>
        /// 执行旋转操作
        /// </summary>
        public static (bool success, string message) ExecuteRotation(JObject data)
        {
            try
            {
                // A missing rotationType gives null and falls to the default branch; if data
                // itself is null, the indexer throws and the catch reports the error.
                string rotationType = data["rotationType"]?.ToString();
                
                switch (rotationType)
                {
                    // "progressive" maps to the even-spacing routine, not to progressive copying,
                    // which is reached through "enhanced".
                    case "progressive":
                        return ExecuteAngleDivision();
                    case "random":
                        return ExecuteRandomRotation();
                    case "enhanced":
                        return ExecuteEnhancedRotation(data);
                    default:
                        return (false, "不支持的旋转类型");
                }
            }
            catch (Exception ex)
            {
                return (false, "执行旋转操作时发生错误: " + ex.Message);
            }
        }

        /// <summary>
        /// 执行角度递进
        /// </summary>
        private static (bool success, string message) ExecuteAngleDivision()
        {
            // Spaces angles evenly between the first and last shape in ShapeRange order; those two
            // keep their rotation and only the shapes between them change.
            try
            {
                var selection = PptHandler.Instance.pptApp.ActiveWindow.Selection;
                if (selection.Type == PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowInfo("请选中至少三个角度不同的形状");
                    return (false, "请选中至少三个角度不同的形状");
                }

                if (!PowerPointSelectionGuard.TryGetShapeRange(selection, out var shapes))
                {
                    return (false, "无法读取当前图形选区，请重新选择图形后再试");
                }
                int count = shapes.Count;

                // A single selected shape is accepted only when it is a group, in which case its
                // members are spaced instead.
                if (count == 1)
                {
                    if (shapes[1].Type == MsoShapeType.msoGroup)
                    {
                        // More than two members are needed, since with two there is no middle item
                        // to change.
                        if (shapes[1].GroupItems.Count > 2)
                        {
                            float firstRotation = shapes[1].GroupItems[1].Rotation;
                            float lastRotation = shapes[1].GroupItems[shapes[1].GroupItems.Count].Rotation;
                            // Example: member rotations 0 and 90 at the ends with 4 members give
                            // step 30, so members 2 and 3 become 30 and 60.
                            float step = (lastRotation - firstRotation) / (shapes[1].GroupItems.Count - 1);

                            // The loop stops at Count - 1 so the last member keeps its own angle,
                            // which defines the end of the range.
                            for (int i = 2; i <= shapes[1].GroupItems.Count - 1; i++)
                            {
                                shapes[1].GroupItems[i].Rotation = firstRotation + step * (i - 1);
                            }
                            InfoBox.ShowInfo($"已对组合中的 {shapes[1].GroupItems.Count} 个形状进行角度均分");
                            return (true, $"已对组合中的 {shapes[1].GroupItems.Count} 个形状进行角度均分");
                        }
                        else
                        {
                            InfoBox.ShowInfo("组合内至少有三个角度不同的形状");
                            return (false, "组合内至少有三个角度不同的形状");
                        }
                    }
                    else
                    {
                        InfoBox.ShowInfo("组合内至少有三个角度不同的形状");
                        return (false, "组合内至少有三个角度不同的形状");
                    }
                }
                else if (count >= 3)
                {
                    float firstRotation = shapes[1].Rotation;
                    float lastRotation = shapes[count].Rotation;
                    // Example: five shapes with first 10 and last 50 give step 10, so shapes 2 to
                    // 4 become 20, 30 and 40; a last angle below the first gives a negative step.
                    float step = (lastRotation - firstRotation) / (count - 1);

                    for (int i = 2; i <= count - 1; i++)
                    {
                        // The result is assigned without normalising, so values follow the
                        // straight line between the two end angles.
                        shapes[i].Rotation = firstRotation + step * (i - 1);
                    }
                    InfoBox.ShowInfo($"已对 {count} 个形状进行角度均分");
                    return (true, $"已对 {count} 个形状进行角度均分");
                }
                else
                {
                    InfoBox.ShowInfo("请至少选中三个角度不同的形状");
                    return (false, "请至少选中三个角度不同的形状");
                }
            }
            catch (Exception ex)
            {
                // Failures here are shown in an info box and returned; the caller also shows the
                // returned message.
                InfoBox.ShowInfo("角度均分操作失败: " + ex.Message);
                return (false, "角度均分操作失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 执行随机旋转
        /// </summary>
        private static (bool success, string message) ExecuteRandomRotation()
        {
            // Gives each selected shape, or each member of a single selected group, an independent
            // whole-degree angle.
            try
            {
                var selection = PptHandler.Instance.pptApp.ActiveWindow.Selection;
                if (selection.Type == PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowInfo("请选择至少1个形状");
                    return (false, "请选择至少1个形状");
                }

                if (!PowerPointSelectionGuard.TryGetShapeRange(selection, out var shapes))
                {
                    return (false, "无法读取当前图形选区，请重新选择图形后再试");
                }
                int count = shapes.Count;
                // One Random instance is created per call and shared by the loop, so each shape
                // draws the next value from the same sequence.
                Random random = new Random();

                if (count == 1)
                {
                    if (shapes[1].Type == MsoShapeType.msoGroup)
                    {
                        for (int i = 1; i <= shapes[1].GroupItems.Count; i++)
                        {
                            // Next(0, 360) excludes the upper bound, so angles range from 0 to
                            // 359.
                            int randomNumber = random.Next(0, 360);
                            // The factor (i - i + 1) is 1, so the member's rotation is the random
                            // integer itself.
                            shapes[1].GroupItems[i].Rotation = (i - i + 1) * randomNumber;
                        }
                        InfoBox.ShowInfo($"已对组合中的 {shapes[1].GroupItems.Count} 个形状进行随机旋转");
                            return (true, $"已对组合中的 {shapes[1].GroupItems.Count} 个形状进行随机旋转");
                    }
                    else
                    {
                        // A single ungrouped shape gets one random angle in the same 0 to 359
                        // range.
                        int randomNumber = random.Next(0, 360);
                        shapes[1].Rotation = randomNumber;
                        InfoBox.ShowInfo($"已对选中的形状进行随机旋转");
                        return (true, $"已对选中的形状进行随机旋转");
                    }
                }
                else if (count >= 2)
                {
                    for (int i = 1; i <= shapes.Count; i++)
                    {
                        int randomNumber = random.Next(0, 360);
                        // As in the group branch, the factor is 1, so each shape takes its own
                        // random integer.
                        shapes[i].Rotation = (i - i + 1) * randomNumber;
                    }
                    InfoBox.ShowInfo($"已对 {count} 个形状进行随机旋转");
                    return (true, $"已对 {count} 个形状进行随机旋转");
                }
                // Reached only when the range has no shapes, since counts of 1 and 2 or more are
                // handled above.
                return (false, "未知错误");
            }
            catch (Exception ex)
            {
                InfoBox.ShowInfo("随机旋转操作失败: " + ex.Message);
                return (false, "随机旋转操作失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 执行旋转增强
        /// </summary>
        private static (bool success, string message) ExecuteEnhancedRotation(JObject data)
        {
            // Dispatches on rotationModeType, which the settings defaults set to "angleModify".
            try
            {
                string rotationModeType = data["rotationModeType"]?.ToString();
                
                switch (rotationModeType)
                {
                    case "angleModify":
                        return ExecuteAngleModify(data);
                    case "progressiveCopy":
                        return ExecuteProgressiveCopy(data);
                    default:
                        return (false, "不支持的旋转增强类型");
                }
            }
            catch (Exception ex)
            {
                InfoBox.ShowInfo("旋转增强操作失败: " + ex.Message);
                return (false, "旋转增强操作失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 执行角度修改
        /// </summary>
        private static (bool success, string message) ExecuteAngleModify(JObject data)
        {
            // Sets the same absolute angle on every selected shape, leaving their positions alone.
            try
            {
                var app = PptHandler.Instance.pptApp;
                var selection = app.ActiveWindow.Selection;
                if (selection.Type == PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowInfo("请先选中一个形状");
                    return (false, "请先选中一个形状");
                }

                // The slide from the active view is cast here, but the steps below use only the
                // selected shapes.
                var slide = (Slide)app.ActiveWindow.View.Slide;
                if (!PowerPointSelectionGuard.TryGetShapeRange(selection, out var shapes))
                {
                    return (false, "无法读取当前图形选区，请重新选择图形后再试");
                }
                string targetAngleStr = data["targetAngle"]?.ToString();
                // float.TryParse uses the current culture, so the decimal separator the page sends
                // must match it; text that does not parse stops the routine before any shape
                // changes.
                if (string.IsNullOrEmpty(targetAngleStr) || !float.TryParse(targetAngleStr, out float targetAngle))
                {
                    InfoBox.ShowInfo("请输入有效的目标角度");
                    return (false, "请输入有效的目标角度");
                }

                // A selected group counts as one shape here, so the whole group turns as a unit
                // rather than its members.
                int count = shapes.Count;
                for (int i = 1; i <= count; i++)
                {
                    shapes[i].Rotation = targetAngle;
                }

                InfoBox.ShowInfo($"已将 {count} 个形状的角度修改为 {targetAngle}°");
                return (true, $"已将 {count} 个形状的角度修改为 {targetAngle}°");
            }
            catch (Exception ex)
            {
                InfoBox.ShowInfo("角度修改操作失败: " + ex.Message);
                return (false, "角度修改操作失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 执行批量旋转复制
        /// </summary>
        private static (bool success, string message) ExecuteProgressiveCopy(JObject data)
        {
            // Makes copiesCount duplicates of each selected shape, each turned further by the
            // angle step, and leaves all the new copies selected.
            try
            {
                var app = PptHandler.Instance.pptApp;
                var selection = app.ActiveWindow.Selection;
                if (selection.Type == PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowInfo("请先选中要复制的形状");
                    return (false, "请先选中要复制的形状");
                }

                var slide = (Slide)app.ActiveWindow.View.Slide;
                if (!PowerPointSelectionGuard.TryGetShapeRange(selection, out var shapes))
                {
                    return (false, "无法读取当前图形选区，请重新选择图形后再试");
                }
                // Both values arrive as strings from the page and are checked before any shape is
                // duplicated.
                string angleStr = data["progressiveAngle"]?.ToString();
                string countStr = data["progressiveCount"]?.ToString();

                if (string.IsNullOrEmpty(angleStr) || !float.TryParse(angleStr, out float angle))
                {
                    InfoBox.ShowInfo("请输入有效的旋转增量角度");
                    return (false, "请输入有效的旋转增量角度");
                }

                // A zero or negative count is rejected along with text that does not parse, so at
                // least one copy is always made per shape.
                if (string.IsNullOrEmpty(countStr) || !int.TryParse(countStr, out int copiesCount) || copiesCount <= 0)
                {
                    InfoBox.ShowInfo("请输入有效的旋转数量");
                    return (false, "请输入有效的旋转数量");
                }

                // The count is taken before duplication, so copies added to the slide are not
                // themselves duplicated.
                int originalShapeCount = shapes.Count;
                int copiedShapeCount = 0;
                
                // 保存所有创建的形状，以便后续进行批量旋转操作
                List<Shape> allShapes = new List<Shape>();
                
                // Example: two shapes with 3 copies each give 6 new shapes, and copiedShapeCount
                // ends at 6.
                for (int i = 1; i <= originalShapeCount; i++)
                {
                    Shape originalShape = shapes[i];
                    
                    // Copy number n gets the original angle plus n times the step; with original
                    // 10 and step 15, copies 1 to 3 get 25, 40 and 55.
                    for (int copy = 1; copy <= copiesCount; copy++)
                    {
                        // 创建形状副本
                        Shape duplicatedShape = originalShape.Duplicate()[1];
                        
                        // 设置旋转角度 - 每次基于原始角度增加指定值
                        duplicatedShape.Rotation = originalShape.Rotation + copy * angle;
                        // Left and Top are set back to the original's, so every copy sits exactly
                        // over its source and only the rotation differs.
                        duplicatedShape.Left = originalShape.Left;
                        duplicatedShape.Top = originalShape.Top;
                        
                        // 将副本添加到列表中，稍后进行批量操作
                        allShapes.Add(duplicatedShape);
                        
                        // This counter always equals allShapes.Count, since both grow once per
                        // copy.
                        copiedShapeCount++;
                    }
                }
                
                // 如果创建了形状，则将它们全部选中
                if (allShapes.Count > 0)
                {
                    // 取消当前选择
                    app.ActiveWindow.Selection.Unselect();
                    
                    // 选中第一个形状(使用替换模式)
                    allShapes[0].Select(MsoTriState.msoTrue);
                    
                    // 将其余形状添加到选择中(使用添加模式)
                    for (int i = 1; i < allShapes.Count; i++)
                    {
                        // The first Select call passes msoTrue to replace the selection and later
                        // calls pass msoFalse to add to it, so all copies end up selected and the
                        // originals do not.
                        allShapes[i].Select(MsoTriState.msoFalse);
                    }
                }

                // The message reports originals and copies separately, for example 2 shapes and 6
                // copies.
                InfoBox.ShowInfo($"已为 {originalShapeCount} 个形状创建了 {copiedShapeCount} 个旋转副本");
                return (true, $"已为 {originalShapeCount} 个形状创建了 {copiedShapeCount} 个旋转副本");
            }
            catch (Exception ex)
            {
                InfoBox.ShowInfo("批量旋转操作失败: " + ex.Message);
                return (false, "批量旋转操作失败: " + ex.Message);
            }
        }







        /// <summary>
        /// 加载旋转设置
        /// </summary>
        private static JObject LoadRotationSettings()
        {
            // A missing file and a failed read or parse give the same defaults, so the page always
            // receives a settings object.
            try
            {
                // 读取RotationSettings.json文件
                string settingsFilePath = Path.Combine(MiravikInfo.CurrentPath, "Settings", "RotationSettings.json");
                if (File.Exists(settingsFilePath))
                {
                    string settingsJson = File.ReadAllText(settingsFilePath, Encoding.UTF8);
                    // The parsed file is returned as-is, so keys not present in the defaults pass
                    // through to the page unchanged.
                    return JObject.Parse(settingsJson);
                }
                else
                {
                    // 如果文件不存在，返回默认设置
                    return new JObject
                    {
                        ["rotationType"] = "progressive",
                        ["rotationModeType"] = "angleModify",
                        ["targetAngle"] = "",
                        ["angleRadio"] = "",
                        ["progressiveAngle"] = "",
                        ["progressiveCount"] = ""
                    };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("加载旋转设置失败: " + ex.Message, ex);
                // These defaults repeat the ones above; a change to one set must be made to the
                // other to keep both paths matching.
                return new JObject
                {
                    ["rotationType"] = "progressive",
                    ["rotationModeType"] = "angleModify",
                    ["targetAngle"] = "",
                    ["angleRadio"] = "",
                    ["progressiveAngle"] = "",
                    ["progressiveCount"] = ""
                };
            }
        }

        /// <summary>
        /// 保存旋转设置
        /// </summary>
        private static void SaveRotationSettings(JObject settings)
        {
            try
            {
                // 确保Settings目录存在
                string settingsDir = Path.Combine(MiravikInfo.CurrentPath, "Settings");
                // The directory is created on first save, so a fresh install with no Settings
                // folder can still save.
                if (!Directory.Exists(settingsDir))
                {
                    Directory.CreateDirectory(settingsDir);
                }

                string settingsFilePath = Path.Combine(settingsDir, "RotationSettings.json");
                // Indented formatting keeps the file easy to read by hand; loading parses it the
                // same either way.
                string formattedJson = settings.ToString(Newtonsoft.Json.Formatting.Indented);
                // WriteAllText replaces any existing file, so each save fully overwrites the
                // previous settings.
                File.WriteAllText(settingsFilePath, formattedJson, Encoding.UTF8);
                
                LogHelper.Info("旋转相关设置已保存");
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存旋转设置失败: " + ex.Message, ex);
                // Rethrowing lets the SaveRotationSettings handler send success false and the
                // error text to the page.
                throw;
            }
        }
    }
}
