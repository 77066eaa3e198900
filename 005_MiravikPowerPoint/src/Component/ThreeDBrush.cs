/*
 * Builds a web-hosted panel that copies 3D formatting from the first selected PowerPoint shape
 * onto each of the other selected shapes, and stores the panel's chosen mode in a JSON settings
 * file. The page sends named actions to one registered handler. The brush itself runs through the
 * STA dispatcher before it touches the selection, while settings load and save run directly on the
 * handler. Execute3DBrush picks a copy routine per target from the payload's "featureType". Load
 * and save share a static five-minute cache: loading fills it, and saving clears it so the next
 * load rereads the file.
 */
using System;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.PowerPoint.Common;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Miravik.PowerPoint.Component
{
    public class ThreeDBrush
    {
        // 缓存三维刷设置，减少文件读取
        private static JObject _cached3DBrushSettings = null;
        /// <summary>
        /// Time the cache was last filled; DateTime.MinValue marks it as never filled or cleared by
        /// a save.
        /// </summary>
        private static DateTime _cached3DBrushTime = DateTime.MinValue;
        /// <summary>
        /// With a five-minute window, a load at 10:00 serves cached data until just before 10:05,
        /// then reads the file again.
        /// </summary>
        private static readonly TimeSpan _cached3DBrushExpiry = TimeSpan.FromMinutes(5);

        public static UserControl Show3DBrush()
        {
            // The panel content is the local 3DBrush.html page under the program's PPTHtml folder,
            // and its messages arrive through the handler below.
            var dialog = new WebViewUserControl(Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "3DBrush.html"));

            // 注册消息处理器
            dialog.RegisterHandler(async (action, payload, id) =>
            {
                switch (action)
                {
                    case "Execute3DBrush":
                        try
                        {
                            // Execute3DBrush catches and reports its own errors through InfoBox
                            // and the log. This reply is therefore success even when the selection
                            // check stopped the brush early.
                            PptStaHandler.Instance.InvokeOnSTA(() =>
                            {
                                Execute3DBrush(payload);
                            });
                            return JToken.FromObject(new { success = true, message = "三维刷操作已完成" });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("执行三维刷失败: " + ex.Message, ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    case "Load3DBrushSettings":
                        try
                        {
                            // Load3DBrushSettings catches its own failures and returns a default
                            // object, so this branch normally answers with success and some
                            // settings.
                            var settings = Load3DBrushSettings();
                            return JToken.FromObject(new { success = true, settings = settings });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("加载三维刷设置失败: " + ex.Message, ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    case "Save3DBrushSettings":
                        try
                        {
                            // Save3DBrushSettings rethrows after logging, so a failed write
                            // reaches the page as success false with the exception message.
                            Save3DBrushSettings(payload);
                            return JToken.FromObject(new { success = true, message = "设置已保存" });
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("保存三维刷设置失败: " + ex.Message, ex);
                            return JToken.FromObject(new { success = false, message = ex.Message });
                        }

                    case "ShowHelp":
                        try
                        {
                            LogHelper.Info("收到ShowHelp请求");
                            // 帮助按钮被点击，显示帮助
                            var helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                            var helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                            var helpContent = payload?["helpContent"]?.Value<string>() ?? "";
                            LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");
                            // The inner try keeps a failing help display from reaching the outer
                            // catch; either way the request is only logged.
                            try
                            {
                                LogHelper.Info("开始执行HelpManager.ShowCtrlHelp");
                                // 调用帮助显示方法
                                HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                LogHelper.Info("HelpManager.ShowCtrlHelp执行完成");
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error("执行帮助失败: " + ex.Message, ex);
                            }

                            LogHelper.Info("ShowHelp请求处理完成，返回null");
                            // A null reply is also what unknown actions get in the default case.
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

            return dialog;
        }

        private static void Execute3DBrush(JObject data)
        {
            try
            {
                ShapeRange selectedShapes;
                // The selection must resolve to a shape range of at least two shapes: one source
                // and one or more targets.
                if (!PowerPointSelectionGuard.TryGetShapeRange(PptHandler.Instance.pptApp.ActiveWindow.Selection, out selectedShapes) || selectedShapes.Count <= 1)
                {
                    InfoBox.ShowInfo("请选择多个图形");
                    return;
                }

                // Office COM collections are 1-based, so index 1 is the first selected shape,
                // which serves as the source for every target.
                Shape firstShape = selectedShapes[1];
                // Only a source whose 3D is switched on may be copied; anything else, including a
                // mixed state, stops the brush before any target changes.
                if (firstShape.ThreeD.Visible != Microsoft.Office.Core.MsoTriState.msoTrue)
                {
                    InfoBox.ShowInfo("第一个图形需设置三维效果");
                    return;
                }

                // 获取特性类型 (matrix, original, circular)
                var featureType = data["featureType"]?.Value<string>() ?? "matrix";

                // 应用效果到选中的其他形状
                var count = selectedShapes.Count;
                var successCount = 0;

                // Targets run from index 2 through Count inclusive; with three shapes selected,
                // shapes 2 and 3 are changed.
                for (int i = 2; i <= count; i++)
                {
                    // Each target has its own try, so one shape that rejects a property is logged
                    // and skipped while the rest are still processed.
                    try
                    {
                        var targetShape = selectedShapes[i];

                        switch (featureType)
                        {
                            case "matrix":
                                ApplyFull3DEffect(targetShape, firstShape);
                                break;
                            case "original":
                                ApplyRotation3DEffect(targetShape, firstShape);
                                break;
                            case "circular":
                                ApplyFormat3DEffect(targetShape, firstShape);
                                break;
                        }

                        successCount++;
                    }
                    catch (Exception ex)
                    {
                        // The log names the 1-based selection index of the failed shape, which is
                        // not counted in successCount.
                        LogHelper.Error($"处理第{i}个图形失败: {ex.Message}", ex);
                    }
                }

                // The count covers targets whose copy routine returned without throwing.
                InfoBox.ShowInfo($"已处理 {successCount} 个图形");
            }
            catch (Exception ex)
            {
                LogHelper.Error("三维刷操作失败: " + ex.Message, ex);
                InfoBox.ShowInfo("操作失败");
            }
        }

        /// <summary>
        /// 完整三维刷效果（矩阵复刻）
        /// </summary>
        private static void ApplyFull3DEffect(Shape targetShape, Shape sourceShape)
        {
            // 应用三维效果
            targetShape.ThreeD.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
            // Camera and rotation are copied before the material check. If that check later
            // returns, the target keeps its 3D switch and new orientation but gets no bevel,
            // material or lighting.
            targetShape.ThreeD.SetPresetCamera(sourceShape.ThreeD.PresetCamera);

            targetShape.ThreeD.FieldOfView = sourceShape.ThreeD.FieldOfView;
            targetShape.ThreeD.RotationX = sourceShape.ThreeD.RotationX;
            targetShape.ThreeD.RotationY = sourceShape.ThreeD.RotationY;
            targetShape.ThreeD.RotationZ = sourceShape.ThreeD.RotationZ;
            targetShape.ThreeD.Z = sourceShape.ThreeD.Z;

            // A mixed preset material is treated as a source without 3D format. The message shows
            // once for every target that reaches this point.
            if (sourceShape.ThreeD.PresetMaterial == Microsoft.Office.Core.MsoPresetMaterial.msoPresetMaterialMixed)
            {
                InfoBox.ShowInfo("形状没有三维格式");
                return;
            }

            // Bottom and top bevels are copied as type, depth and inset, in that order for each
            // face.
            targetShape.ThreeD.BevelBottomType = sourceShape.ThreeD.BevelBottomType;
            targetShape.ThreeD.BevelBottomDepth = sourceShape.ThreeD.BevelBottomDepth;
            targetShape.ThreeD.BevelBottomInset = sourceShape.ThreeD.BevelBottomInset;
            targetShape.ThreeD.BevelTopType = sourceShape.ThreeD.BevelTopType;
            targetShape.ThreeD.BevelTopDepth = sourceShape.ThreeD.BevelTopDepth;
            targetShape.ThreeD.BevelTopInset = sourceShape.ThreeD.BevelTopInset;
            // The extrusion color's RGB value is set before its color type, matching the source's
            // pair.
            targetShape.ThreeD.ExtrusionColor.RGB = sourceShape.ThreeD.ExtrusionColor.RGB;
            targetShape.ThreeD.ExtrusionColorType = sourceShape.ThreeD.ExtrusionColorType;
            targetShape.ThreeD.PresetMaterial = sourceShape.ThreeD.PresetMaterial;
            targetShape.ThreeD.PresetLighting = sourceShape.ThreeD.PresetLighting;
            targetShape.ThreeD.LightAngle = sourceShape.ThreeD.LightAngle;

            // 处理深度
            if (sourceShape.ThreeD.Depth == 0f)
            {
                targetShape.ThreeD.Depth = 0f;
            }
            else
            {
                targetShape.ThreeD.Depth = sourceShape.ThreeD.Depth;
            }

            // 处理轮廓
            if (sourceShape.ThreeD.ContourWidth == 0f)
            {
                // The contour color is copied only when the source has a non-zero contour width; a
                // zero width just clears the target's width.
                targetShape.ThreeD.ContourWidth = 0f;
            }
            else
            {
                targetShape.ThreeD.ContourWidth = sourceShape.ThreeD.ContourWidth;
                targetShape.ThreeD.ContourColor.RGB = sourceShape.ThreeD.ContourColor.RGB;
            }
        }

        /// <summary>
        /// 旋转三维刷（只复制相机与旋转属性）
        /// </summary>
        private static void ApplyRotation3DEffect(Shape targetShape, Shape sourceShape)
        {
            // Unlike the full variant, this does not switch on the target's 3D visibility; it only
            // copies camera, field of view, the three rotations and Z.
            targetShape.ThreeD.SetPresetCamera(sourceShape.ThreeD.PresetCamera);

            targetShape.ThreeD.FieldOfView = sourceShape.ThreeD.FieldOfView;
            targetShape.ThreeD.RotationX = sourceShape.ThreeD.RotationX;
            targetShape.ThreeD.RotationY = sourceShape.ThreeD.RotationY;
            targetShape.ThreeD.RotationZ = sourceShape.ThreeD.RotationZ;
            targetShape.ThreeD.Z = sourceShape.ThreeD.Z;
        }

        /// <summary>
        /// 格式三维刷（只复制棱台、材料、光照、深度和轮廓属性）
        /// </summary>
        private static void ApplyFormat3DEffect(Shape targetShape, Shape sourceShape)
        {
            // This variant also leaves the target's 3D visibility as it was and applies the same
            // material guard as the full copy.
            if (sourceShape.ThreeD.PresetMaterial == Microsoft.Office.Core.MsoPresetMaterial.msoPresetMaterialMixed)
            {
                InfoBox.ShowInfo("形状没有三维格式");
                return;
            }

            targetShape.ThreeD.BevelBottomType = sourceShape.ThreeD.BevelBottomType;
            targetShape.ThreeD.BevelBottomDepth = sourceShape.ThreeD.BevelBottomDepth;
            targetShape.ThreeD.BevelBottomInset = sourceShape.ThreeD.BevelBottomInset;
            targetShape.ThreeD.BevelTopType = sourceShape.ThreeD.BevelTopType;
            targetShape.ThreeD.BevelTopDepth = sourceShape.ThreeD.BevelTopDepth;
            targetShape.ThreeD.BevelTopInset = sourceShape.ThreeD.BevelTopInset;
            targetShape.ThreeD.ExtrusionColor.RGB = sourceShape.ThreeD.ExtrusionColor.RGB;
            targetShape.ThreeD.ExtrusionColorType = sourceShape.ThreeD.ExtrusionColorType;
            targetShape.ThreeD.PresetMaterial = sourceShape.ThreeD.PresetMaterial;
            targetShape.ThreeD.PresetLighting = sourceShape.ThreeD.PresetLighting;
            targetShape.ThreeD.LightAngle = sourceShape.ThreeD.LightAngle;

            // 处理深度
            if (sourceShape.ThreeD.Depth == 0f)
            {
                targetShape.ThreeD.Depth = 0f;
            }
            else
            {
                targetShape.ThreeD.Depth = sourceShape.ThreeD.Depth;
            }

            // 处理轮廓
            if (sourceShape.ThreeD.ContourWidth == 0f)
            {
                targetShape.ThreeD.ContourWidth = 0f;
            }
            else
            {
                targetShape.ThreeD.ContourWidth = sourceShape.ThreeD.ContourWidth;
                targetShape.ThreeD.ContourColor.RGB = sourceShape.ThreeD.ContourColor.RGB;
            }
        }

        #region 三维刷设置持久化
        /// <summary>
        /// The cached JObject is returned by reference, so every caller within the five-minute
        /// window shares the same instance.
        /// </summary>
        private static JObject Load3DBrushSettings()
        {
            try
            {
                // 优先使用缓存
                if (_cached3DBrushSettings != null && DateTime.Now - _cached3DBrushTime < _cached3DBrushExpiry)
                {
                    LogHelper.Info("使用缓存的三维刷设置");
                    return _cached3DBrushSettings;
                }

                // The settings file sits in a Settings folder beside the program, the same path
                // Save3DBrushSettings writes.
                var settingsPath = Path.Combine(MiravikInfo.CurrentPath, "Settings", "3DBrushSettings.json");
                JObject settings;
                // With no file yet, a default of featureType "matrix" is returned and cached like
                // a real read.
                if (File.Exists(settingsPath))
                {
                    var json = File.ReadAllText(settingsPath, System.Text.Encoding.UTF8);
                    // Malformed JSON throws here and falls to the catch, which leaves the cache
                    // untouched.
                    settings = JObject.Parse(json);
                }
                else
                {
                    settings = new JObject
                    {
                        ["featureType"] = "matrix"
                    };
                }

                // 更新缓存
                _cached3DBrushSettings = settings;
                // The timestamp is taken after the read, so the expiry window starts when the data
                // was loaded.
                _cached3DBrushTime = DateTime.Now;

                return settings;
            }
            catch (Exception ex)
            {
                LogHelper.Error("加载三维刷设置失败: " + ex.Message, ex);
                // The fallback is not cached, so the next call tries the file again instead of
                // keeping the default for five minutes.
                return new JObject
                {
                    ["featureType"] = "matrix"
                };
            }
        }

        /// <summary>
        /// The payload is written as the whole settings object, without filtering keys, so the file
        /// holds whatever the page sent.
        /// </summary>
        private static void Save3DBrushSettings(JObject settings)
        {
            try
            {
                var settingsDir = Path.Combine(MiravikInfo.CurrentPath, "Settings");

                // The folder is created on the first save, since loading never creates it.
                if (!Directory.Exists(settingsDir))
                {
                    Directory.CreateDirectory(settingsDir);
                }

                var settingsPath = Path.Combine(settingsDir, "3DBrushSettings.json");
                // Indented output keeps the file readable; UTF-8 matches the encoding used when
                // loading.
                var json = settings.ToString(Formatting.Indented);
                File.WriteAllText(settingsPath, json, System.Text.Encoding.UTF8);

                // 使缓存失效，下次加载时重新读取
                _cached3DBrushSettings = null;
                // Clearing both the object and the time forces the next load to read the file just
                // written.
                _cached3DBrushTime = DateTime.MinValue;

                LogHelper.Info("三维刷设置已保存");
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存三维刷设置失败: " + ex.Message, ex);
                // Rethrowing lets the message handler send the failure back to the page instead of
                // a false success.
                throw;
            }
        }
        #endregion
    }
}
