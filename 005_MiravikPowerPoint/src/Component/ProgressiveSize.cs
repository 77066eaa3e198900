/*
 * Backs the size-progression panel: a web view page sends actions that either read and write a
 * JSON settings file or change the current PowerPoint selection. An execute request carries an
 * alignment type, which picks size, line-width or position progression, and a progression type,
 * which picks the pattern. Each branch reads the selection and finds the minimum and maximum of
 * the value it changes. It then writes evenly spaced, equal or random values back in selection or
 * group order. Execution runs through the STA handler, which blocks on the task, and failures are
 * logged and shown in message boxes or JSON replies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.PowerPoint.Common;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Exception = System.Exception;

namespace Miravik.PowerPoint.Component
{
    /// <summary>
    /// Every member is static, and the only shared state is the random generator; all PowerPoint
    /// work goes through the application instance held by PptHandler.
    /// </summary>
    public class ProgressiveSize
    {
        /// <summary>
        /// One generator is reused by the size and line-width random branches, so successive draws
        /// inside a loop come from a single sequence rather than from separately created instances.
        /// </summary>
        private static readonly Random SharedRandom = new Random();

        /// <summary>
        /// 显示按尺寸-递进页面
        /// </summary>
        /// <returns>UserControl控件</returns>
        public static UserControl ShowAccordingToSize()
        {
            // The page path is built from the add-in directory; ShowSizeProgression hosts the same
            // page but wires only the execute action.
            string htmlPath = Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "AccordingToSize.html");
            var hostControl = new WebViewUserControl(htmlPath);

            // 设置消息处理器
            hostControl.RegisterHandler(async (action, payload, id) =>
            {
                // Any exception escaping a case, including the unknown-action one, reaches the
                // outer catch, which logs it, shows an error box and returns null to the page.
                try
                {
                    switch (action)
                    {
                        case "LoadAccordingToSizeSettings":
                            // Loading runs on a thread-pool thread because it only touches the
                            // file system; the reply always carries a success flag, with data on
                            // success and the exception message on failure.
                            return await Task.Run(() =>
                            {
                                try
                                {
                                    var settings = LoadAccordingToSizeSettings();
                                    return JToken.FromObject(new { success = true, data = settings });
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error($"加载尺寸递进设置失败: {ex.Message}", ex);
                                    return JToken.FromObject(new { success = false, message = ex.Message });
                                }
                            });

                        case "SaveAccordingToSizeSettings":
                            // Saving also runs off the calling thread; SaveAccordingToSizeSettings
                            // rethrows after logging, so a write failure reaches this catch and
                            // becomes success false with the message.
                            return await Task.Run(() =>
                            {
                                try
                                {
                                    SaveAccordingToSizeSettings(payload);
                                    return JToken.FromObject(new { success = true, message = "设置已保存" });
                                }
                                catch (Exception ex)
                                {
                                    LogHelper.Error($"保存尺寸递进设置失败: {ex.Message}", ex);
                                    return JToken.FromObject(new { success = false, message = ex.Message });
                                }
                            });

                        case "ExecuteSizeProgression":
                            // PowerPoint objects are touched only inside the STA callback, and the
                            // async work is waited on there with GetResult, so this await finishes
                            // only after the whole progression has run. The reply is null because
                            // results and errors are shown in message boxes by
                            // ExecuteSizeProgression itself.
                            await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                            {
                                ExecuteSizeProgression(payload).GetAwaiter().GetResult();
                            });
                            return null;

                        // A missing payload or missing help keys fall back to empty strings, and a
                        // failure inside the help call is logged without an error box, so this
                        // case always answers null.
                        case "ShowHelp":
                            try
                            {
                                // 记录接收到的帮助请求
                                LogHelper.Info("收到ShowHelp请求");

                                // 获取帮助参数
                                var helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                                var helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                                var helpContent = payload?["helpContent"]?.Value<string>() ?? "";

                                LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");

                                // 调用HelpManager显示帮助
                                try
                                {
                                    LogHelper.Info("开始执行HelpManager.ShowCtrlHelp");
                                    HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                    LogHelper.Info("HelpManager.ShowCtrlHelp执行完成");
                                }
                                catch (Exception ex2)
                                {
                                    LogHelper.Error($"执行帮助失败: {ex2.Message}", ex2);
                                }

                                LogHelper.Info("ShowHelp请求处理完成，返回null");
                                return null;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"处理帮助请求失败: {ex.Message}", ex);
                                return null;
                            }

                        // Unrecognised action names are not ignored: throwing here routes them
                        // through the outer catch, so the user sees an error box.
                        default:
                            throw new Exception($"未知操作: {action}");
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"执行 {action} 时发生异常: {ex.Message}", ex);
                    InfoBox.ShowError($"执行失败: {ex.Message}");
                    return null;
                }
            });

            return hostControl;
        }

        /// <summary>
        /// 加载按尺寸递进设置
        /// </summary>
        /// <returns>设置字典</returns>
        private static JObject LoadAccordingToSizeSettings()
        {
            // A missing file and an unreadable or unparsable file both yield the same defaults,
            // basic alignment with smallToLarge progression, so the page always receives an
            // object.
            try
            {
                // 从配置文件加载设置
                var settingsPath = Path.Combine(MiravikInfo.CurrentPath, "Settings", "AccordingToSizeSettings.json");
                if (File.Exists(settingsPath))
                {
                    var json = File.ReadAllText(settingsPath, Encoding.UTF8);
                    // The file content is returned as parsed, without checking that the expected
                    // keys are present.
                    return JObject.Parse(json);
                }

                // 返回默认设置
                return new JObject
                {
                    ["alignmentType"] = "basic",
                    ["progressionType"] = "smallToLarge"
                };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载尺寸递进设置失败: {ex.Message}", ex);
                return new JObject
                {
                    ["alignmentType"] = "basic",
                    ["progressionType"] = "smallToLarge"
                };
            }
        }

        /// <summary>
        /// 保存按尺寸递进设置
        /// </summary>
        /// <param name="settings">设置字典</param>
        private static void SaveAccordingToSizeSettings(JObject settings)
        {
            try
            {
                // The Settings folder is created on the first save; the file is then overwritten
                // in full with the payload as indented UTF-8 JSON.
                var settingsDir = Path.Combine(MiravikInfo.CurrentPath, "Settings");
                if (!Directory.Exists(settingsDir))
                {
                    Directory.CreateDirectory(settingsDir);
                }

                var settingsPath = Path.Combine(settingsDir, "AccordingToSizeSettings.json");
                // A null payload throws here and is logged and rethrown like any other failure.
                var json = settings.ToString(Formatting.Indented);

                File.WriteAllText(settingsPath, json, Encoding.UTF8);
                LogHelper.Info("尺寸递进设置已保存");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存尺寸递进设置失败: {ex.Message}", ex);
                // Rethrowing lets the handler turn the failure into a success false reply instead
                // of reporting a save that did not happen.
                throw;
            }
        }

        /// <summary>
        /// 执行尺寸递进
        /// </summary>
        /// <param name="payload">参数</param>
        private static async Task ExecuteSizeProgression(JObject payload)
        {
            try
            {
                // Both keys are read as strings; a null payload throws here and ends in the catch
                // below with an error box.
                var alignmentType = payload["alignmentType"]?.ToString();
                var progressionType = payload["progressionType"]?.ToString();

                // 参数校验
                if (string.IsNullOrEmpty(alignmentType) || string.IsNullOrEmpty(progressionType))
                {
                    // Both values must be non-empty before any PowerPoint object is touched; a
                    // missing key yields null and stops here.
                    InfoBox.ShowError("请选择功能类型和递进方式");
                    return;
                }

                // 根据功能类型执行相应的递进操作
                switch (alignmentType)
                {
                    // basic, progressive and enhanced select size, line-width and position
                    // progression. The string overload of ExecuteSizeProgression is chosen here by
                    // the argument type, so this does not recurse into the JObject overload.
                    case "basic": // 尺寸递进
                        await ExecuteSizeProgression(progressionType);
                        break;
                    case "progressive": // 线宽递进
                        await ExecuteLineWidthProgression(progressionType);
                        break;
                    case "enhanced": // 位置递进
                        await ExecutePositionProgression(progressionType);
                        break;
                    // An unknown alignment type only shows an error, and nothing in the
                    // presentation changes.
                    default:
                        InfoBox.ShowError("不支持的功能类型");
                        break;
                }
            }
            catch (Exception ex)
            {
                // The three Execute helpers catch and report their own failures, so this catch
                // mainly covers errors while reading the payload.
                LogHelper.Error("执行尺寸递进时发生异常", ex);
                InfoBox.ShowError($"尺寸递进失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 执行大小递进
        /// </summary>
        /// <param name="progressionType">递进类型</param>
        private static async Task ExecuteSizeProgression(string progressionType)
        {
            try
            {
                // The selection is read from the active window; an empty selection stops with a
                // warning before any range lookup.
                var app = PptHandler.Instance.pptApp;
                var sel = app.ActiveWindow.Selection;

                // 判断选中的是形状还是文本
                if (sel.Type == PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowWarning("请至少选择2个形状或1个文本框");
                    return;
                }

                // The text path is taken for a text selection or for exactly one shape whose text
                // frame holds text. Everything else, including one shape without text, goes to the
                // shape path, which then decides between group and multi-shape handling.
                if ((PowerPointSelectionGuard.TryGetShapeRange(sel, out var selectedShapes) &&
                     selectedShapes.Count == 1 &&
                     selectedShapes[1].HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue &&
                     selectedShapes[1].TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                    || sel.Type == PpSelectionType.ppSelectionText)
                {
                    // 处理文本框的大小递进
                    await ProcessTextSizeProgression(sel, progressionType);
                }
                else
                {
                    // 处理形状的大小递进
                    await ProcessShapeSizeProgression(sel, progressionType);
                }
            }
            catch (Exception ex)
            {
                // The Process helpers log and rethrow, so their failures surface here as one error
                // box.
                LogHelper.Error("执行大小递进时发生异常", ex);
                InfoBox.ShowError($"大小递进失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 处理文本框的大小递进
        /// </summary>
        /// <param name="sel">选中对象</param>
        /// <param name="progressionType">递进类型</param>
        private static async Task ProcessTextSizeProgression(Selection sel, string progressionType)
        {
            try
            {
                // Per-character sizes are read by index starting at 1. Character 1 seeds both
                // bounds, which is why the scan starts at 2.
                var textRange = sel.TextRange;
                // 获取当前文本 最小 大 字号
                float min_FontSize = textRange.Characters(1, -1).Font.Size;
                float max_FontSize = textRange.Characters(1, -1).Font.Size;
                // Text.Count() is the LINQ character count of the string, and it is used as the
                // number of indexable characters.
                for (int i = 2; i <= textRange.Text.Count(); i++)
                {
                    float value = textRange.Characters(i, -1).Font.Size;
                    min_FontSize = Math.Min(value, min_FontSize);
                    max_FontSize = Math.Max(value, max_FontSize);
                }

                // 如果是随机大小。则需要有最少2个不同的大小
                if (min_FontSize == max_FontSize)
                {
                    // Equal bounds leave nothing to spread. This also covers a single character,
                    // so the step below is never computed with a zero divisor.
                    InfoBox.ShowWarning($"请先改变一个字符的字号");
                    return;
                }

                // 递进数量
                float num = (max_FontSize - min_FontSize) / (textRange.Text.Count() - 1f);
                // 设置每个文本的大小
                for (int i = 1; i <= textRange.Text.Count(); i++)
                {
                    // The step between neighbours is (max - min) / (count - 1). For 5 characters
                    // sized 10 to 30 it is (30 - 10) / 4 = 5, giving 10, 15, 20, 25, 30 for
                    // smallToLarge and 30 down to 10 for largeToSmall. An unrecognised type leaves
                    // the characters unchanged.
                    switch (progressionType)
                    {
                        case "smallToLarge":
                        {
                            // Using i - 1 makes the first character take the lower bound exactly
                            // and the last one land on the upper bound.
                            textRange.Characters(i, -1).Font.Size = min_FontSize + num * (i - 1);
                            break;
                        }
                        case "largeToSmall":
                        {
                            textRange.Characters(i, -1).Font.Size = max_FontSize - num * (i - 1);
                            break;
                        }
                        // sameSize sets every character to the smallest size found.
                        case "sameSize":
                        {
                            textRange.Characters(i, -1).Font.Size = min_FontSize;
                            break;
                        }
                        // Each character draws its own value, with the smallest and largest
                        // existing sizes passed to GetRandomValue as the bounds.
                        case "randomSize":
                        {
                            // 取随机值
                            var rd = SharedRandom;
                            var rndV = PowerPointSelectionGuard.GetRandomValue(rd, min_FontSize, max_FontSize);
                            // 设置大小
                            textRange.Characters(i, -1).Font.Size = rndV;
                            break;
                        }
                    }
                }

                InfoBox.ShowInfo("文本大小递进完成");
            }
            catch (Exception ex)
            {
                LogHelper.Error("处理文本大小递进时发生异常", ex);
                throw;
            }
        }

        /// <summary>
        /// 处理形状的大小递进
        /// </summary>
        /// <param name="sel">选中对象</param>
        /// <param name="progressionType">递进类型</param>
        private static async Task ProcessShapeSizeProgression(Selection sel, string progressionType)
        {
            try
            {
                // The selection is read again as a shape range; if it cannot be read that way, a
                // warning is shown and nothing changes.
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var shapeRange))
                {
                    InfoBox.ShowWarning("无法读取当前图形选区，请重新选择图形后再试");
                    return;
                }
                int count = shapeRange.Count;

                // A single selected shape is only used when it is a group, and its members are
                // then spread. Two or more shapes are spread across each other, and a count of
                // zero falls through to the last warning.
                if (count == 1)
                {
                    // 判断单一形状是否为组合
                    if (shapeRange[1].Type == MsoShapeType.msoGroup)
                    {
                        await ProcessGroupSizeProgression(shapeRange[1], progressionType);
                    }
                    else
                    {
                        InfoBox.ShowWarning("请选中一个组合或者两个以上形状");
                    }
                }
                else if (count >= 2)
                {
                    await ProcessMultipleShapesSizeProgression(shapeRange, progressionType);
                }
                else
                {
                    InfoBox.ShowWarning("请至少选择2个形状");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("处理形状大小递进时发生异常", ex);
                throw;
            }
        }

        /// <summary>
        /// 处理组合对象的大小递进
        /// </summary>
        /// <param name="group">组合对象</param>
        /// <param name="progressionType">递进类型</param>
        private static async Task ProcessGroupSizeProgression(Shape group, string progressionType)
        {
            // Height and width bounds are tracked separately over all members in GroupItems order,
            // which is also the order in which sizes are assigned.
            try
            {
                // 计算组合内所有形状的高度和宽度的最小值和最大值
                float shape_min_height = group.GroupItems[1].Height;
                float shape_max_height = group.GroupItems[1].Height;
                float shape_min_width = group.GroupItems[1].Width;
                float shape_max_width = group.GroupItems[1].Width;
                for (int i = 2; i <= group.GroupItems.Count; i++)
                {
                    float item_h = group.GroupItems[i].Height;
                    float item_w = group.GroupItems[i].Width;
                    shape_min_height = Math.Min(item_h, shape_min_height);
                    shape_max_height = Math.Max(item_h, shape_max_height);
                    shape_min_width = Math.Min(item_w, shape_min_width);
                    shape_max_width = Math.Max(item_w, shape_max_width);
                }

                // 计算递进间隔
                float numH = (shape_max_height - shape_min_height) / (group.GroupItems.Count - 1);
                // A group always has at least two members, so the divisor is positive. For three
                // members of height 20, 50 and 80 the step is 30, so smallToLarge assigns 20, 50
                // and 80 to members 1 to 3, and largeToSmall assigns 80, 50 and 20.
                float numW = (shape_max_width - shape_min_width) / (group.GroupItems.Count - 1);

                // 设置每个形状的大小
                for (int i = 1; i <= group.GroupItems.Count; i++)
                {
                    var item = group.GroupItems[i];
                    // The old size is captured before the switch so that the fixed-pattern cases
                    // can re-centre the member afterwards.
                    var oldH = item.Height;
                    var oldW = item.Width;

                    switch (progressionType)
                    {
                        case "smallToLarge":
                        {
                            item.Height = shape_min_height + numH * (i - 1);
                            item.Width = shape_min_width + numW * (i - 1);
                            break;
                        }
                        case "largeToSmall":
                        {
                            item.Height = shape_max_height - numH * (i - 1);
                            item.Width = shape_max_width - numW * (i - 1);
                            break;
                        }
                        // sameSize gives every member the smallest height and the smallest width,
                        // which may come from different members.
                        case "sameSize":
                        {
                            item.Height = shape_min_height;
                            item.Width = shape_min_width;
                            break;
                        }
                        // The random case keeps each member's centre by itself. It records the
                        // centre, draws a height and a width within the existing bounds, then
                        // places the top-left corner so that the centre stays where it was.
                        case "randomSize":
                        {
                            // 有可能出现宽高为0的情况
                            // 取随机值
                            var rd = SharedRandom;
                            oldH = item.Height;
                            oldW = item.Width;
                            //原始高度
                            // 原始中心点高度
                            var old_center_H = item.Top + (oldH / 2);
                            var old_center_W = item.Left + (oldW / 2);
                            var rnd_H = PowerPointSelectionGuard.GetRandomValue(rd, shape_min_height, shape_max_height);
                            var rnd_W = PowerPointSelectionGuard.GetRandomValue(rd, shape_min_width, shape_max_width);
                            // When all heights are equal, width becomes the driving dimension;
                            // otherwise height drives. The other dimension is set only when the
                            // aspect ratio is unlocked, so a locked member keeps the proportion
                            // PowerPoint applies to it.
                            if (shape_min_height == shape_max_height)
                            {
                                item.Width = rnd_W;
                                item.Left = old_center_W - (item.Width / 2);
                                if (item.LockAspectRatio == MsoTriState.msoFalse)
                                {
                                    item.Height = rnd_H;
                                    item.Top = old_center_H - (item.Height / 2);
                                }
                            }
                            else
                            {
                                item.Height = rnd_H;
                                item.Top = old_center_H - (item.Height / 2);
                                if (item.LockAspectRatio == MsoTriState.msoFalse)
                                {
                                    item.Width = rnd_W;
                                    item.Left = old_center_W - (item.Width / 2);
                                }
                            }

                            break;
                        }
                    }

                    // For the fixed patterns the member is shifted by half its size change, so it
                    // grows or shrinks around its centre: a height change from 40 to 60 moves Top
                    // up by 10. The random case has already positioned the member and skips this
                    // step.
                    if (progressionType != "randomSize")
                    {
                        //重设组和对象和元素的左上角位置
                        item.Top = item.Top - (item.Height - oldH) / 2;
                        item.Left = item.Left - (item.Width - oldW) / 2;
                        continue;
                    }
                }
                InfoBox.ShowInfo("组合对象大小递进完成");
            }
            catch (Exception ex)
            {
                LogHelper.Error("处理组合对象大小递进时发生异常", ex);
                throw;
            }
        }

        /// <summary>
        /// 处理多个形状的大小递进
        /// </summary>
        /// <param name="range">形状范围</param>
        /// <param name="progressionType">递进类型</param>
        private static async Task ProcessMultipleShapesSizeProgression(ShapeRange range, string progressionType)
        {
            // This uses the same algorithm as the group variant, applied to the selected shapes in
            // selection order.
            try
            {
                // 计算形状内所有形状的高度和宽度的最小值和最大值
                float shape_min_height = range[1].Height;
                float shape_max_height = range[1].Height;
                float shape_min_width = range[1].Width;
                float shape_max_width = range[1].Width;
                for (int i = 2; i <= range.Count; i++)
                {
                    float item_h = range[i].Height;
                    float item_w = range[i].Width;
                    shape_min_height = Math.Min(item_h, shape_min_height);
                    shape_max_height = Math.Max(item_h, shape_max_height);
                    shape_min_width = Math.Min(item_w, shape_min_width);
                    shape_max_width = Math.Max(item_w, shape_max_width);
                }

                // 计算递进间隔
                float numH = (shape_max_height - shape_min_height) / (range.Count - 1);
                // The caller only comes here with two or more shapes, so the divisor is at least
                // 1.
                float numW = (shape_max_width - shape_min_width) / (range.Count - 1);

                // 设置每个形状的大小
                for (int i = 1; i <= range.Count; i++)
                {
                    // item and range[i] are taken at the same index, so size writes made through
                    // either are re-centred below using oldH and oldW.
                    var item = range[i];
                    var oldH = item.Height;
                    var oldW = item.Width;

                    switch (progressionType)
                    {
                        case "smallToLarge":
                        {
                            range[i].Height = shape_min_height + numH * (i - 1);
                            range[i].Width = shape_min_width + numW * (i - 1);
                            break;
                        }
                        case "largeToSmall":
                        {
                            range[i].Height = shape_max_height - numH * (i - 1);
                            range[i].Width = shape_max_width - numW * (i - 1);
                            break;
                        }
                        case "sameSize":
                        {
                            range[i].Height = shape_min_height;
                            range[i].Width = shape_min_width;
                            break;
                        }
                        case "randomSize":
                        {
                            // 有可能出现宽高为0的情况
                            // 取随机值
                            var rd = SharedRandom;
                            oldH = item.Height;
                            oldW = item.Width;
                            //原始高度
                            // 原始中心点高度
                            var old_center_H = item.Top + (oldH / 2);
                            var old_center_W = item.Left + (oldW / 2);
                            var rnd_H = PowerPointSelectionGuard.GetRandomValue(rd, shape_min_height, shape_max_height);
                            var rnd_W = PowerPointSelectionGuard.GetRandomValue(rd, shape_min_width, shape_max_width);
                            if (shape_min_height == shape_max_height)
                            {
                                item.Width = rnd_W;
                                item.Left = old_center_W - (item.Width / 2);
                                if (item.LockAspectRatio == MsoTriState.msoFalse)
                                {
                                    item.Height = rnd_H;
                                    item.Top = old_center_H - (item.Height / 2);
                                }
                            }
                            else
                            {
                                item.Height = rnd_H;
                                item.Top = old_center_H - (item.Height / 2);
                                if (item.LockAspectRatio == MsoTriState.msoFalse)
                                {
                                    item.Width = rnd_W;
                                    item.Left = old_center_W - (item.Width / 2);
                                }
                            }

                            break;
                        }
                    }

                    // Worked example for width: a width of 100 widened to 140 moves Left 20 to the
                    // left, which keeps the horizontal centre in place.
                    if (progressionType != "randomSize")
                    {
                        //重设组和对象和元素的左上角位置
                        item.Top = item.Top - (item.Height - oldH) / 2;
                        item.Left = item.Left - (item.Width - oldW) / 2;
                        continue;
                    }
                }
                InfoBox.ShowInfo("形状大小递进完成");
            }
            catch (Exception ex)
            {
                LogHelper.Error("处理多个形状大小递进时发生异常", ex);
                throw;
            }
        }

        /// <summary>
        /// 执行线宽递进
        /// </summary>
        /// <param name="progressionType">递进类型</param>
        private static async Task ExecuteLineWidthProgression(string progressionType)
        {
            try
            {
                var app = PptHandler.Instance.pptApp;
                if (!PowerPointSelectionGuard.TryGetShapeRange(app.ActiveWindow.Selection, out var selectedShapes))
                {
                    InfoBox.ShowWarning("请至少选择2个形状");
                    return;
                }

                // For random widths, a lone shape that is not a group is rejected before dispatch,
                // because one line gives no second width to draw between.
                if (progressionType == "randomWidth" && ((selectedShapes.Count == 1 && selectedShapes[1].Type != Microsoft.Office.Core.MsoShapeType.msoGroup) || (selectedShapes[1].Type != Microsoft.Office.Core.MsoShapeType.msoGroup && selectedShapes.Count < 2)))
                { //如果是随机线宽则需要选择至少2个不同线宽的线条
                    InfoBox.ShowWarning("请选择至少2个不同宽度的线条");
                    return;
                }

                int c = selectedShapes.Count;

                // Dispatch mirrors the size path: a single group spreads its members, and two or
                // more shapes are spread across the selection.
                if (c == 1)
                {
                    // 判断单一形状是否为组合
                    if (selectedShapes[1].Type == MsoShapeType.msoGroup)
                    {
                        await ProcessGroupLineWidthProgression(selectedShapes[1], progressionType);
                    }
                    else
                    {
                        InfoBox.ShowWarning("请选中一个组合或者两个以上形状");
                    }
                }
                else if (c >= 2)
                {
                    await ProcessMultipleShapesLineWidthProgression(selectedShapes, progressionType);
                }
                else
                {
                    InfoBox.ShowWarning("请至少选择2个形状");
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("执行线宽递进时发生异常", ex);
                InfoBox.ShowError($"线宽递进失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 处理组合对象的线宽递进
        /// </summary>
        /// <param name="group">组合对象</param>
        /// <param name="progressionType">递进类型</param>
        private static async Task ProcessGroupLineWidthProgression(Shape group, string progressionType)
        {
            // The bounds come from Line.Weight of every member; a member whose line is hidden
            // still contributes its weight value.
            try
            {
                //计算组合内所有形状的线宽的最小值和最大值
                float shape_min_width = group.GroupItems[1].Line.Weight;
                float shape_max_width = group.GroupItems[1].Line.Weight;
                for (int i = 2; i <= group.GroupItems.Count; i++)
                {
                    float item_h = group.GroupItems[i].Line.Weight;
                    shape_min_width = Math.Min(item_h, shape_min_width);
                    shape_max_width = Math.Max(item_h, shape_max_width);
                }

                // Random widths need two distinct weights. The fixed patterns proceed even with
                // equal bounds, in which case the step is 0 and every member receives the same
                // weight.
                if (progressionType == "randomWidth" && shape_min_width == shape_max_width)
                {
                    //如果是随机线宽则需要先改变一个线条的宽度至少2个不同线宽，保证随机生成正常
                    InfoBox.ShowWarning("请先改变一个线条的宽度");
                    return;
                }

                //计算递进间隔
                float num = (shape_max_width - shape_min_width) / (group.GroupItems.Count - 1);
                // For four members weighing 1, 2, 3 and 4 points the step is 1, so narrowToWide
                // assigns 1 to 4 in member order and wideToNarrow assigns 4 to 1.
                for (int i = 1; i <= group.GroupItems.Count; i++)
                {
                    switch (progressionType)
                    {
                        case "narrowToWide":
                        {
                            group.GroupItems[i].Line.Weight = shape_min_width + num * (i - 1);
                            break;
                        }
                        case "wideToNarrow":
                        {
                            group.GroupItems[i].Line.Weight = shape_max_width - num * (i - 1);
                            break;
                        }
                        // sameWidth copies member 1's weight. Member 1 is written first with its
                        // own value, so every member ends up with the first member's original
                        // weight.
                        case "sameWidth":
                        {
                            group.GroupItems[i].Line.Weight = group.GroupItems[1].Line.Weight;
                            break;
                        }
                        case "randomWidth":
                        {
                            //取随机值
                            var rd = SharedRandom;
                            var max = shape_max_width;
                            var min = shape_min_width;
                            // A zero minimum is raised to 0.5 before scaling. With weights 0 and
                            // 3, the bounds passed on are 50 and 300, which correspond to 0.5 and
                            // 3 once divided by 100.
                            if (min == 0)
                            {
                                min = 0.5f; //如果原始宽度为0，则最小值设定为0.5，否则无法看到递进效果
                            }

                            // The bounds are multiplied by 100 before the call, and the drawn
                            // value is divided by 100 when it is written back.
                            var rnd_V = PowerPointSelectionGuard.GetRandomValue(rd, min * 100, max * 100);
                            //如果线不可见则让它可见
                            if (group.GroupItems[i].Line.Visible == Microsoft.Office.Core.MsoTriState.msoFalse)
                            {
                                // Hidden lines are made visible so that the new weight shows.
                                group.GroupItems[i].Line.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                            }

                            group.GroupItems[i].Line.Weight = rnd_V / 100;
                            break;
                        }
                    }
                }

                InfoBox.ShowInfo("组合对象线宽递进完成");
            }
            catch (Exception ex)
            {
                LogHelper.Error("处理组合对象线宽递进时发生异常", ex);
                throw;
            }
        }

        /// <summary>
        /// 处理多个形状的线宽递进
        /// </summary>
        /// <param name="range">形状范围</param>
        /// <param name="progressionType">递进类型</param>
        private static async Task ProcessMultipleShapesLineWidthProgression(ShapeRange range, string progressionType)
        {
            // This follows the same steps as the group variant, over the selected shapes in
            // selection order; the caller ensures at least two shapes.
            try
            {
                //计算形状内所有形状的线宽的最小值和最大值
                float shape_min_width = range[1].Line.Weight;
                float shape_max_width = range[1].Line.Weight;
                for (int i = 2; i <= range.Count; i++)
                {
                    float item_h = range[i].Line.Weight;
                    shape_min_width = Math.Min(item_h, shape_min_width);
                    shape_max_width = Math.Max(item_h, shape_max_width);
                }

                if (progressionType == "randomWidth" && shape_min_width == shape_max_width)
                {
                    //如果是随机线宽则需要先改变一个线条的宽度至少2个不同线宽，保证随机生成正常
                    InfoBox.ShowWarning("请先改变一个线条的宽度");
                    return;
                }

                //计算递进间隔
                float num = (shape_max_width - shape_min_width) / (range.Count - 1);
                for (int i = 1; i <= range.Count; i++)
                {
                    switch (progressionType)
                    {
                        case "narrowToWide":
                        {
                            range[i].Line.Weight = shape_min_width + num * (i - 1);
                            break;
                        }
                        case "wideToNarrow":
                        {
                            range[i].Line.Weight = shape_max_width - num * (i - 1);
                            break;
                        }
                        case "sameWidth":
                        {
                            // sameWidth copies the first selected shape's weight to every shape,
                            // including itself.
                            range[i].Line.Weight = range[1].Line.Weight;
                            break;
                        }
                        case "randomWidth":
                        {
                            //取随机值
                            var rd = SharedRandom;
                            var max = shape_max_width;
                            var min = shape_min_width;
                            if (min == 0)
                            {
                                min = 0.5f; //如果原始宽度为0，则最小值设定为0.5，否则无法看到递进效果
                            }

                            var rnd_V = PowerPointSelectionGuard.GetRandomValue(rd, min * 100, max * 100);
                            //如果线不可见则让它可见
                            if (range[i].Line.Visible == Microsoft.Office.Core.MsoTriState.msoFalse)
                            {
                                range[i].Line.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                            }

                            range[i].Line.Weight = rnd_V / 100;
                            break;
                        }
                    }
                }

                InfoBox.ShowInfo("形状线宽递进完成");
            }
            catch (Exception ex)
            {
                LogHelper.Error("处理多个形状线宽递进时发生异常", ex);
                throw;
            }
        }

        /// <summary>
        /// 执行位置递进
        /// </summary>
        /// <param name="progressionType">递进类型</param>
        private static async Task ExecutePositionProgression(string progressionType)
        {
            try
            {
                var app = PptHandler.Instance.pptApp;
                // The guard requires a readable shape range. A single shape must be a group with
                // at least three members, and a selection whose first shape is not a group needs
                // at least three shapes. The multi-shape helper checks the number of distinct
                // shapes again.
                if (!PowerPointSelectionGuard.TryGetShapeRange(app.ActiveWindow.Selection, out var selectedShapes) ||
                    (selectedShapes.Count == 1 && selectedShapes[1].Type != Microsoft.Office.Core.MsoShapeType.msoGroup) ||
                    (selectedShapes.Count == 1 && selectedShapes[1].Type == Microsoft.Office.Core.MsoShapeType.msoGroup && selectedShapes[1].GroupItems.Count < 3) ||
                    (selectedShapes[1].Type != Microsoft.Office.Core.MsoShapeType.msoGroup && selectedShapes.Count < 3))
                {
                    InfoBox.ShowWarning("请选择至少3个不同位置的形状");
                    return;
                }

                int c = selectedShapes.Count;

                // A single shape that reaches this point is a group with three or more members.
                if (c == 1)
                {
                    // 判断单一形状是否为组合
                    if (selectedShapes[1].Type == MsoShapeType.msoGroup)
                    {
                        await ProcessGroupPositionProgression(selectedShapes[1], progressionType);
                    }
                }
                else if (c >= 2)
                {
                    await ProcessMultipleShapesPositionProgression(selectedShapes, progressionType);
                }
                else
                {
                    InfoBox.ShowWarning("请选择至少3个不同位置的形状");
                }
                
                // This completion box is shown whenever the chosen helper returns without
                // throwing, in addition to the helper's own message.
                InfoBox.ShowInfo("位置递进完成");
            }
            catch (Exception ex)
            {
                LogHelper.Error("执行位置递进时发生异常", ex);
                InfoBox.ShowError($"位置递进失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 处理单个选区的位置递进
        /// </summary>
        /// <param name="group">组合对象</param>
        /// <param name="progressionType">递进类型</param>
        private static async Task ProcessGroupPositionProgression(Shape group, string progressionType)
        {
            // The bounds use each member's right edge (Left plus Width) and bottom edge (Top plus
            // Height); the variables named top hold bottom edges.
            try
            {
                // 计算最大值和最小值
                float shape_min_right = group.GroupItems[1].Left + group.GroupItems[1].Width;
                float shape_max_right = group.GroupItems[1].Left + group.GroupItems[1].Width;
                float shape_min_top = group.GroupItems[1].Top + group.GroupItems[1].Height;
                float shape_max_top = group.GroupItems[1].Top + group.GroupItems[1].Height;

                for (int i = 2; i <= group.GroupItems.Count; i++)
                {
                    float item_r = group.GroupItems[i].Left + group.GroupItems[i].Width;
                    float item_t = group.GroupItems[i].Top + group.GroupItems[i].Height;
                    shape_min_right = Math.Min(item_r, shape_min_right);
                    shape_max_right = Math.Max(item_r, shape_max_right);
                    shape_min_top = Math.Min(item_t, shape_min_top);
                    shape_max_top = Math.Max(item_t, shape_max_top);
                }

                //至少2个对象位置不同，不然递进没有任何意义和变化
                if (shape_min_right == shape_max_right && shape_min_top == shape_max_top)
                {
                    // When every right edge and every bottom edge coincide, there is no range to
                    // draw from, so nothing moves.
                    InfoBox.ShowWarning("请先改变一个形状的位置");
                    return;
                }

                if (progressionType == "randomPosition")
                {
                    var rd = new Random();
                    // Members 2 to Count minus 1 are moved, so the first and last members in group
                    // order keep their positions. Each moved member gets a random right edge and
                    // bottom edge within the bounds, and its Left and Top are derived by
                    // subtracting its width and height.
                    for (int i = 2; i < group.GroupItems.Count; i++)
                    {
                        float r_rndV, t_rndV;

                        r_rndV = PowerPointSelectionGuard.GetRandomValue(rd, shape_min_right, shape_max_right);
                        t_rndV = PowerPointSelectionGuard.GetRandomValue(rd, shape_min_top, shape_max_top);
                        group.GroupItems[i].Left = ((i - i) + 1) * r_rndV - group.GroupItems[i].Width;
                        group.GroupItems[i].Top = ((i - i) + 1) * t_rndV - group.GroupItems[i].Height;
                    }
                }

                InfoBox.ShowInfo("组合对象位置递进完成");
            }
            catch (Exception ex)
            {
                LogHelper.Error("处理组合对象位置递进时发生异常", ex);
                throw;
            }
        }

        /// <summary>
        /// 处理多个选区的位置递进
        /// </summary>
        /// <param name="range">形状范围</param>
        /// <param name="progressionType">递进类型</param>
        private static async Task ProcessMultipleShapesPositionProgression(ShapeRange range, string progressionType)
        {
            try
            {
                // Shapes are collected by name for the move scope; a shape with an empty name is
                // left out of both the scope and the progression.
                var shapeNames = new List<string>();
                for (int i = 1; i <= range.Count; i++)
                {
                    if (!string.IsNullOrEmpty(range[i].Name))
                    {
                        shapeNames.Add(range[i].Name);
                    }
                }

                // The using block disposes the scope on every exit, including the early warnings
                // below, but offsets are applied only when the method reaches its end.
                using (var moveScope = ShapeCompositeMoveScope.Create(PptHandler.Instance.pptApp, shapeNames, false))
                {
                    // A scope that cannot run aborts with its own message as an exception, which
                    // the caller then reports in an error box.
                    if (!moveScope.CanExecute)
                    {
                        throw new InvalidOperationException(moveScope.ErrorMessage);
                    }

                    // Names are mapped to the scope's working shapes. Names the scope cannot
                    // resolve are dropped, and repeated names collapse to the first shape under
                    // ordinal comparison.
                    var uniqueShapes = shapeNames
                        .Select(moveScope.GetWorkingShape)
                        .Where(shape => shape != null)
                        .GroupBy(shape => shape.Name, StringComparer.Ordinal)
                        .Select(group => group.First())
                        .ToList();
                    // The three-shape minimum is checked on the distinct working shapes, because
                    // the caller's count is taken on the raw selection.
                    if (uniqueShapes.Count < 3)
                    {
                        InfoBox.ShowWarning("请选择至少3个不同位置的形状");
                        return;
                    }

                    // 计算最大值和最小值
                    float shape_min_right = uniqueShapes[0].Left + uniqueShapes[0].Width;
                    // The right and bottom edges of the first distinct shape seed the bounds, as
                    // in the group variant.
                    float shape_max_right = shape_min_right;
                    float shape_min_top = uniqueShapes[0].Top + uniqueShapes[0].Height;
                    float shape_max_top = shape_min_top;

                    foreach (var item in uniqueShapes.Skip(1))
                    {
                        float item_r = item.Left + item.Width;
                        float item_t = item.Top + item.Height;
                        shape_min_right = Math.Min(item_r, shape_min_right);
                        shape_max_right = Math.Max(item_r, shape_max_right);
                        shape_min_top = Math.Min(item_t, shape_min_top);
                        shape_max_top = Math.Max(item_t, shape_max_top);
                    }

                    //至少2个对象位置不同，不然递进没有任何意义和变化
                    if (shape_min_right == shape_max_right && shape_min_top == shape_max_top)
                    {
                        InfoBox.ShowWarning("请先改变一个形状的位置");
                        return;
                    }

                    if (progressionType == "randomPosition")
                    {
                        // 获取随机值
                        var rd = new Random();

                        // Index 0 and the last index are excluded, so the first and last distinct
                        // shapes keep their places while the shapes between them get random right
                        // and bottom edges. With exactly three shapes, only the middle one moves.
                        for (int i = 1; i < uniqueShapes.Count - 1; i++)
                        {
                            Shape item = uniqueShapes[i];
                            float r_rndV, t_rndV;

                            r_rndV = PowerPointSelectionGuard.GetRandomValue(rd, shape_min_right, shape_max_right);
                            t_rndV = PowerPointSelectionGuard.GetRandomValue(rd, shape_min_top, shape_max_top);
                            item.Left = r_rndV - item.Width;
                            item.Top = t_rndV - item.Height;
                        }
                    }

                    // Offsets are pushed back through the scope after the moves and before the
                    // scope is disposed.
                    moveScope.ApplyVirtualGroupOffsets();
                }

                InfoBox.ShowInfo("形状位置递进完成");
            }
            catch (Exception ex)
            {
                LogHelper.Error("处理多个形状位置递进时发生异常", ex);
                throw;
            }
        }

        /// <summary>
        /// 展示按尺寸递进控件
        /// </summary>
        /// <returns>UserControl控件</returns>
        public static UserControl ShowSizeProgression()
        {
            // The same page is hosted here with a handler that accepts only the execute action.
            string htmlPath = Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "AccordingToSize.html");
            var hostControl = new WebViewUserControl(htmlPath);
            hostControl.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    if (action == "ExecuteSizeProgression")
                    {
                        // Execution runs on the STA thread and blocks on the task, exactly as in
                        // ShowAccordingToSize.
                        await PptStaHandler.Instance.InvokeOnSTAAsync(() =>
                        {
                            ExecuteSizeProgression(payload).GetAwaiter().GetResult();
                        });
                        return null;
                    }
                    // Any other action, including load and save, is rejected here.
                    throw new Exception($"未知操作: {action}");
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"执行 {action} 时发生异常: {ex.Message}", ex);
                    // Unlike the other handler, this one answers failures with a success false
                    // JSON reply instead of an error box.
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });
            return hostControl;
        }
    }
}
