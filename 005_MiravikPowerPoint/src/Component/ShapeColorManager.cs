using Miravik.PowerPoint.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.Common;
using Miravik.Mix;
using Miravik.PowerPoint.Properties;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Miravik.Mix.Controls;
using System.IO;

namespace Miravik.PowerPoint.Component
{
    /// <summary>
    /// 内容(文字/形状)匹配色彩 - 结合纯色统一、单色设置、配色统一的功能
    /// </summary>
    public class ShapeColorManager
    {
        /// <summary>
        /// 内容(文字/形状)匹配色彩
        /// </summary>
        public static UserControl ShowMatchColors()
        {
            // The HTML page is found in a PPTHtml folder under MiravikInfo.CurrentPath. The
            // control built from it is returned to the caller, and the page's requests are
            // answered by the single handler registered below.
            string htmlPath = Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "MatchColors.html");
            var form = new WebViewUserControl(htmlPath);
            // The handler switches on the action string sent by the page. The colour methods
            // return anonymous { ok, msg } objects, which are wrapped with JToken.FromObject so
            // the page receives JSON; the ShowHelp case replies with null instead.
            form.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    // Only ExecuteColorMatch and ExecuteGradientToSolid are passed through
                    // PptStaHandler; ShowHelp and LoadConfig run directly on the thread that
                    // invoked the handler.
                    switch (action)
                    {
                        case "ExecuteColorMatch":
                            // The delegate is handed to PptStaHandler.InvokeOnSTAAsync, and
                            // ExecuteColorMatch is waited on inside it with
                            // GetAwaiter().GetResult(). Each await in that chain ends in a method
                            // that contains no await, so the task is already complete when it
                            // returns and the whole colour operation runs synchronously inside the
                            // delegate.
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync<object>(() => ExecuteColorMatch(payload).GetAwaiter().GetResult()));
                        case "ExecuteGradientToSolid":
                            // Gradient-to-solid conversion belongs to ShapeColorAperture and
                            // receives the same payload. It is started and waited on inside the
                            // STA delegate in the same way as ExecuteColorMatch.
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync<object>(() => ShapeColorAperture.ExecuteGradientToSolid(payload).GetAwaiter().GetResult()));
                        case "ShowHelp":
                            try
                            {
                                LogHelper.Info("收到ShowHelp请求");
                                // The null-conditional chain turns a missing payload or a missing
                                // key into an empty string, so HelpManager receives three non-null
                                // strings in every case.
                                var helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                                var helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                                var helpContent = payload?["helpContent"]?.Value<string>() ?? "";

                                LogHelper.Info("帮助参数: helpKey=" + helpKey + ", helpTitle=" + helpTitle + ", helpContent=" + helpContent);

                                // 调用帮助功能
                                try
                                {
                                    // The inner try keeps a failure inside
                                    // HelpManager.ShowCtrlHelp away from the outer catch of this
                                    // case: it is logged, and the case still logs completion and
                                    // returns null.
                                    LogHelper.Info("开始执行HelpManager.ShowCtrlHelp");
                                    HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                    LogHelper.Info("HelpManager.ShowCtrlHelp执行完成");
                                }
                                catch (Exception helpEx)
                                {
                                    LogHelper.Error("执行帮助失败: " + helpEx.Message, helpEx);
                                }

                                LogHelper.Info("ShowHelp请求处理完成，返回null");
                                return null;
                            }
                            catch (Exception ex)
                            {
                                // Both paths of this case return null, so a help request never
                                // produces an { ok = false } reply, even when reading the payload
                                // fails.
                                LogHelper.Error("处理帮助请求失败: " + ex.Message, ex);
                                return null;
                            }
                        case "LoadConfig":
                            // LoadConfig returns the saved option keys or the defaults;
                            // HandleLoadMatchColorsConfig holds the fallback rules.
                            return await HandleLoadMatchColorsConfig(payload, form);
                        default:
                            // An unrecognised action gets an ok = false reply instead of an
                            // exception.
                            return JToken.FromObject(new { ok = false, msg = "未知操作" });
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions that escape any case are logged with the action name and returned
                    // as ok = false together with the exception message.
                    LogHelper.Error("处理 " + action + " 时发生异常: " + ex.Message, ex);
                    return JToken.FromObject(new { ok = false, msg = ex.Message });
                }
            });
            return form;
        }

        /// <summary>
        /// 执行颜色匹配操作
        /// </summary>
        private static async Task<object> ExecuteColorMatch(JObject payload)
        {
            try
            {
                // The selection is read once from the active window. Every handler below works on
                // this same Selection object.
                var selection = PptHandler.Instance.pptApp.ActiveWindow.Selection;
                // functionType chooses the feature family and subType chooses the variant inside
                // it. A missing key gives null, which matches no case and ends in the default
                // branch; a null payload throws on the indexer and is reported by the catch.
                var functionType = payload["functionType"]?.ToString();
                var subType = payload["subType"]?.ToString();

                // An empty selection is rejected before the options are saved, so nothing is
                // stored for it.
                if (selection.Type == PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowWarning("请先选择要处理的对象");
                    return new { ok = false, msg = "请先选择要处理的对象" };
                }

                // 保存配置
                SaveMatchColorsConfig(payload);

                // The options were saved just above, before dispatch, so they stay stored even
                // when the chosen operation later fails or rejects the selection.
                switch (functionType)
                {
                    // Solid-colour unification copies the first item's colour to the others and
                    // takes no subType.
                    case "shape": // 纯色统一
                        return await ExecuteSolidColorUnify(selection);

                    // For the 'hsl' family, subType 'hsl', 'h', 's' or 'l' picks which HSL
                    // channels are spread between the first and last item.
                    case "hsl": // 单色设置
                        return await ExecuteHSLComplement(selection, subType);

                    // For the 'rgb' family, subType 'rgb', 'r', 'g' or 'b' picks which channels
                    // are spread, working directly on the 0..255 channel values.
                    case "rgb": // 配色统一  
                        return await ExecuteRGBComplement(selection, subType);

                    // For the 'random' family, subType 'solid' draws colours and 'transparent'
                    // draws transparency values.
                    case "random": // 随机填色
                        return await ExecuteRandomColor(selection, subType);

                    // The 'colorValue' family writes each shape's fill colour as text, and subType
                    // picks 'hsl', 'rgb' or 'hex' formatting.
                    case "colorValue": // 色值显示
                        return await ShowColorValues(selection, subType);

                    default:
                        // Unknown function types are shown in an error box as well as returned to
                        // the page.
                        InfoBox.ShowError("未知功能类型");
                        return new { ok = false, msg = "未知功能类型" };
                }
            }
            catch (Exception ex)
            {
                // Exceptions from reading the selection or the payload land here and are logged
                // and returned. The handlers below catch their own exceptions.
                LogHelper.Error("执行颜色匹配失败: " + ex.Message, ex);
                return new { ok = false, msg = ex.Message };
            }
        }

        /// <summary>
        /// 执行纯色统一
        /// </summary>
        private static async Task<object> ExecuteSolidColorUnify(Selection sel)
        {
            try
            {
                LogHelper.Info($"开始执行纯色统一，选择类型: {sel.Type}");
                // success stays false when a shape branch finds a source it cannot copy. That
                // happens when the first item has a visible fill that is neither solid nor
                // patterned, such as a gradient, or when it is neither an accepted filled shape
                // nor an outline with a visible line. Both cases end in the 'cannot process'
                // warning after the branches.
                bool success = false;

                // 处理文字选择
                if (PowerPointSelectionGuard.IsTextSelection(sel))
                {
                    LogHelper.Info("处理文字对象");
                    var tr = sel.TextRange;
                    // count is the number of UTF-16 chars in the selected text string and serves
                    // as the last index for Characters(i). At least two characters are needed,
                    // because the first is the source and the rest are targets.
                    int count = tr.Text.Count();

                    if (count > 1)
                    {
                        // The first character's colour is read once, before the loop. Example: in
                        // 'abc' with a red 'a', characters 2 and 3 become red, and character 1 is
                        // never written.
                        var rgb = tr.Characters(1).Font.Color.RGB;
                        for (int i = 2; i <= count; i++)
                        {
                            tr.Characters(i).Font.Color.RGB = rgb;
                        }
                        success = true;
                    }
                    else
                    {
                        InfoBox.ShowWarning("文字对象需要至少2个字符");
                        return new { ok = false, msg = "文字对象需要至少2个字符才能进行纯色统一" };
                    }
                }
                // 处理形状选择 - 使用ShapeRange而不是直接Shapes
                else if (sel.Type == PpSelectionType.ppSelectionShapes)
                {
                    // TryGetShapeRange can fail even for a shapes-type selection. The reply then
                    // asks the user to reselect instead of throwing.
                    if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var range))
                    {
                        return new { ok = false, msg = "无法读取当前图形选区，请重新选择图形后再试" };
                    }

                    LogHelper.Info($"处理形状对象，数量: {range.Count}");
                    int num = range.Count;

                    // The accepted shape input is two or more selected shapes, or exactly one
                    // group whose items are then made the same colour. A single ordinary shape
                    // falls to the 'at least 2 shapes' warning.
                    if (num >= 2 || (num == 1 && range[1].Type == MsoShapeType.msoGroup))
                    {
                        // 处理组合对象
                        if (num == 1 && range[1].Type == MsoShapeType.msoGroup)
                        {
                            LogHelper.Info("处理组合对象");
                            // The group's first item is the colour source, and items
                            // 2..GroupItems.Count are the targets, reached through
                            // range[1].GroupItems on each access.
                            var groupItem = range[1].GroupItems[1];

                            // 处理纯色形状
                            if ((groupItem.Type == MsoShapeType.msoAutoShape || groupItem.Type == MsoShapeType.msoFreeform || groupItem.Type == MsoShapeType.msoPlaceholder) &&
                                groupItem.Fill.Visible == MsoTriState.msoTrue)
                            {
                                // Only solid or patterned sources are copied, using their
                                // ForeColor. Each target's fill is made visible and switched to
                                // Solid() before the colour is set, so hidden, gradient or
                                // patterned fills on targets become plain solid fills in the
                                // source colour.
                                if (groupItem.Fill.Type == MsoFillType.msoFillSolid || groupItem.Fill.Type == MsoFillType.msoFillPatterned)
                                {
                                    for (int i = 2; i <= range[1].GroupItems.Count; i++)
                                    {
                                        range[1].GroupItems[i].Fill.Visible = MsoTriState.msoTrue;
                                        range[1].GroupItems[i].Fill.Solid();
                                        range[1].GroupItems[i].Fill.ForeColor.RGB = groupItem.Fill.ForeColor.RGB;
                                    }
                                    success = true;
                                }
                            }
                            // 处理线条
                            else if ((groupItem.Type == MsoShapeType.msoLine || groupItem.Fill.Visible == MsoTriState.msoFalse) &&
                                     groupItem.Line.Visible == MsoTriState.msoTrue)
                            {
                                // The outline branch covers a line source, or any source whose
                                // fill is hidden but whose line is visible. It is reached only
                                // when the fill condition is false, so an accepted fill type with
                                // a visible gradient fill never gets here.
                                for (int i = 2; i <= range[1].GroupItems.Count; i++)
                                {
                                    // Target outlines are made visible and recoloured; target
                                    // fills are left untouched in this branch.
                                    range[1].GroupItems[i].Line.Visible = MsoTriState.msoTrue;
                                    range[1].GroupItems[i].Line.ForeColor.RGB = groupItem.Line.ForeColor.RGB;
                                }
                                success = true;
                            }
                        }
                        // 处理多个独立形状
                        else
                        {
                            LogHelper.Info("处理多个独立形状");
                            // For separate shapes, the first ShapeRange item is the source for
                            // items 2..num, with the same fill and outline rules as the group
                            // case.
                            var firstShape = range[1];

                            // 处理纯色形状
                            if ((firstShape.Type == MsoShapeType.msoAutoShape || firstShape.Type == MsoShapeType.msoFreeform || firstShape.Type == MsoShapeType.msoPlaceholder) &&
                                firstShape.Fill.Visible == MsoTriState.msoTrue)
                            {
                                if (firstShape.Fill.Type == MsoFillType.msoFillSolid || firstShape.Fill.Type == MsoFillType.msoFillPatterned)
                                {
                                    for (int i = 2; i <= num; i++)
                                    {
                                        range[i].Fill.Visible = MsoTriState.msoTrue;
                                        range[i].Fill.Solid();
                                        range[i].Fill.ForeColor.RGB = firstShape.Fill.ForeColor.RGB;
                                    }
                                    success = true;
                                }
                            }
                            // 处理线条
                            else if ((firstShape.Type == MsoShapeType.msoLine || firstShape.Fill.Visible == MsoTriState.msoFalse) &&
                                     firstShape.Line.Visible == MsoTriState.msoTrue)
                            {
                                for (int i = 2; i <= num; i++)
                                {
                                    range[i].Line.Visible = MsoTriState.msoTrue;
                                    range[i].Line.ForeColor.RGB = firstShape.Line.ForeColor.RGB;
                                }
                                success = true;
                            }
                        }
                    }
                    else
                    {
                        // Reached with one non-group shape, or with a range that has no items.
                        InfoBox.ShowWarning("需要选择至少2个形状对象");
                        return new { ok = false, msg = "纯色统一需要选择至少2个形状对象" };
                    }
                }
                else
                {
                    // Only text and shapes are handled, and the reply names the actual selection
                    // type.
                    InfoBox.ShowWarning("请选择文字或形状对象");
                    return new { ok = false, msg = $"不支持的选择类型: {sel.Type}，请选择文字或形状对象" };
                }

                if (success)
                {
                    InfoBox.ShowInfo("纯色统一完成");
                    return new { ok = true, msg = "纯色统一完成" };
                }
                else
                {
                    InfoBox.ShowWarning("无法处理当前选择的对象");
                    return new { ok = false, msg = "无法处理当前选择的对象，请确保选择了合适的文字或形状对象" };
                }
            }
            catch (Exception ex)
            {
                // COM failures anywhere in the method are logged, shown in an error box and
                // returned with their message.
                LogHelper.Error("纯色统一执行失败: " + ex.Message, ex);
                InfoBox.ShowError("纯色统一失败: " + ex.Message);
                return new { ok = false, msg = "纯色统一失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 执行HSL补色
        /// </summary>
        private static async Task<object> ExecuteHSLComplement(Selection sel, string subType)
        {
            try
            {
                LogHelper.Info("开始执行HSL补色，子类型: " + subType);

                // 检查选择类型
                if (sel.Type == PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowWarning("请选择文字或至少3个形状对象");
                    // An empty selection gets a reply that lists the selection kinds this feature
                    // supports.
                    return new { ok = false, msg = "支持的情形有：\n1.选中至少3个纯色形状，且第1个形状不能是组合\n2.只选中一个组合，且组合内有三个形状\n3.选中一个组合内三个以上形状\n4.选中文字" };
                }

                // subType 'hsl' moves all three channels together. 'h', 's' and 'l' each move one
                // channel and keep the other two at the first colour's values.
                switch (subType)
                {
                    case "hsl": // HSL完整补色
                        return await ExecuteHSLFullComplement(sel);

                    case "h": // H色相补色
                        return await ExecuteHComplement(sel);

                    case "s": // S饱和度补色
                        return await ExecuteSComplement(sel);

                    case "l": // L亮度补色
                        return await ExecuteLComplement(sel);

                    default:
                        // An unknown subType returns without an InfoBox.
                        return new { ok = false, msg = "不支持的HSL补色类型: " + subType };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("HSL补色执行失败: " + ex.Message, ex);
                return new { ok = false, msg = "HSL补色失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 执行HSL完整补色
        /// </summary>
        private static async Task<object> ExecuteHSLFullComplement(Selection sel)
        {
            try
            {
                // Text is tested first. IsShapeSelection also demands a shape range that can be
                // read, so an unreadable shapes selection falls to the warning below.
                if (PowerPointSelectionGuard.IsTextSelection(sel))
                {
                    return await ExecuteHSLComplementText(sel, "hsl");
                }
                else if (IsShapeSelection(sel))
                {
                    return await ExecuteHSLComplementShapes(sel, "hsl");
                }
                else
                {
                    InfoBox.ShowWarning("请选择文字或至少3个形状对象");
                    return new { ok = false, msg = "不支持的选择类型，请选择文字或至少3个形状对象" };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("HSL完整补色执行失败: " + ex.Message, ex);
                return new { ok = false, msg = "HSL完整补色失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 执行HSL文字补色
        /// </summary>
        private static async Task<object> ExecuteHSLComplementText(Selection sel, string subType)
        {
            try
            {
                var tr = sel.TextRange;
                // count is the UTF-16 length of the selected text. Characters 1 and count are the
                // anchors, and only characters 2..count-1 are recoloured, so both ends keep their
                // colours.
                int count = tr.Text.Count();
                int rgb1 = tr.Characters(1).Font.Color.RGB;
                // The last character is read with the same count, so the anchors are the outermost
                // characters of the selection.
                int rgb2 = tr.Characters(count).Font.Color.RGB;

                // 转换为RGB分量
                int r1 = rgb1 % 256, g1 = (rgb1 / 256) % 256, b1 = (rgb1 / 256 / 256) % 256;
                // Office colour integers keep red in the low byte, then green, then blue. Example:
                // 33023 = 255 + 128*256 splits into r = 255, g = 128, b = 0.
                int r2 = rgb2 % 256, g2 = (rgb2 / 256) % 256, b2 = (rgb2 / 256 / 256) % 256;

                // 转换为HSL
                int hsl1 = ColorHelper.Rgb2Hsl(r1, g1, b1);
                // ColorHelper converts the channels to HSL, packed in the same byte layout.
                int hsl2 = ColorHelper.Rgb2Hsl(r2, g2, b2);

                // Unpacking mirrors the RGB split: h is the low byte, s the next and l the third,
                // each kept in 0..255 by the % 256.
                int h1 = hsl1 % 256, s1 = (hsl1 / 256) % 256, l1 = (hsl1 / 256 / 256) % 256;
                int h2 = hsl2 % 256, s2 = (hsl2 / 256) % 256, l2 = (hsl2 / 256 / 256) % 256;

                // 检查HSL值是否相同
                if (h1 == h2 && s1 == s2 && l1 == l2)
                {
                    // Equal anchors leave nothing to spread. A one-character selection always
                    // returns here, because its first and last character are the same, and this
                    // keeps the division by count - 1 below away from zero.
                    return new { ok = false, msg = "所选的第一个和最后一个颜色的HSL值相同，不能进行HSL补色" };
                }

                // 计算每个位置应该的过渡步长
                int maxStep = Math.Max(Math.Abs(h2 - h1), Math.Max(Math.Abs(s2 - s1), Math.Abs(l2 - l1)));

                // maxStep is the widest of the three channel differences. When it is at least
                // count - 2 (the number of middle characters), every channel is spread in equal
                // steps; otherwise there are more middle characters than values on the widest
                // channel, and the cycling branch runs. Example: count 5 has 3 middle characters,
                // so a widest difference of 3 or more is spread evenly.
                if (maxStep >= count - 2)
                {
                    // 有足够的颜色数量，进行均匀过渡
                    int stepH = (h2 - h1) / (count - 1);
                    // Steps use integer division, which truncates toward zero, so channels move in
                    // whole units and may stop short of the end value. Example: h1 = 10, h2 = 17,
                    // count 5 gives 7 / 4 = 1 and hues 11, 12, 13. A channel whose difference is
                    // below count - 1 gets step 0 and stays at the first colour.
                    int stepS = (s2 - s1) / (count - 1);
                    int stepL = (l2 - l1) / (count - 1);

                    // The loop stops before count, so the last character keeps its own colour.
                    // With count 2 the loop does not run at all, and completion is still reported.
                    for (int i = 2; i < count; i++)
                    {
                        // The offset uses i - 1 because character 1 is the start. Example: h1 =
                        // 10, h2 = 50, count 5 gives step 10 and hues 20, 30, 40 for characters 2
                        // to 4.
                        int newH = h1 + (i - 1) * stepH;
                        int newS = s1 + (i - 1) * stepS;
                        int newL = l1 + (i - 1) * stepL;
                        int rgb = ColorHelper.Hsl2Rgb(newH, newS, newL);
                        // Each character is written through its own Characters(i) range, one COM
                        // write per character.
                        tr.Characters(i).Font.Color.RGB = rgb;
                    }
                }
                else
                {
                    // 颜色数量不足，需要重复使用颜色
                    for (int i = 2; i < count; i++)
                    {
                        // In the cycling branch, the ternary gives a channel with equal ends an
                        // offset of 0, so (i - 1) % 0 is never evaluated. In C# the remainder
                        // takes the sign of the dividend, so with a negative difference the result
                        // is still non-negative, and the next line negates it to move downward.
                        int stepH = h2 == h1 ? 0 : (i - 1) % (h2 - h1);
                        int stepS = s2 == s1 ? 0 : (i - 1) % (s2 - s1);
                        int stepL = l2 == l1 ? 0 : (i - 1) % (l2 - l1);

                        if (h2 - h1 < 0) stepH = -stepH;
                        // For the first |h2 - h1| + 1 positions, the offset is recomputed as i %
                        // diff instead of (i - 1) % diff; a channel with difference 0 never
                        // enters, because i starts at 2. Trace with h1 = 10, h2 = 13, s and l
                        // unchanged, count 8: characters 2..7 get offsets 2, 0, 1, 1, 2, 0, which
                        // gives hues 12, 10, 11, 11, 12, 10.
                        if (i <= Math.Abs(h2 - h1) + 1)
                        {
                            // i % diff is also non-negative for a negative diff, so the sign is
                            // flipped again. Example: h1 = 13, h2 = 10 gives offset -2 at
                            // character 2, which is hue 11.
                            stepH = i % (h2 - h1);
                            if (h2 - h1 < 0) stepH = -stepH;
                        }

                        // Saturation and lightness use the same two-stage rule with their own
                        // differences, so the three channels can cycle with different periods.
                        if (s2 - s1 < 0) stepS = -stepS;
                        if (i <= Math.Abs(s2 - s1) + 1)
                        {
                            stepS = i % (s2 - s1);
                            if (s2 - s1 < 0) stepS = -stepS;
                        }

                        if (l2 - l1 < 0) stepL = -stepL;
                        if (i <= Math.Abs(l2 - l1) + 1)
                        {
                            stepL = i % (l2 - l1);
                            if (l2 - l1 < 0) stepL = -stepL;
                        }

                        // Offsets are added to the first colour, never to the previous character,
                        // so each position is computed on its own.
                        int newH = h1 + stepH;
                        int newS = s1 + stepS;
                        int newL = l1 + stepL;
                        // In both branches every middle value lies between the two anchor values
                        // of its channel, because each offset is smaller in size than that
                        // channel's difference.
                        int rgb = ColorHelper.Hsl2Rgb(newH, newS, newL);
                        tr.Characters(i).Font.Color.RGB = rgb;
                    }
                }

                InfoBox.ShowInfo("HSL补色完成");
                return new { ok = true, msg = "HSL补色完成" };
            }
            catch (Exception ex)
            {
                LogHelper.Error("HSL补色文字处理失败: " + ex.Message, ex);
                return new { ok = false, msg = "HSL补色文字处理失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 执行HSL形状补色
        /// </summary>
        private static async Task<object> ExecuteHSLComplementShapes(Selection sel, string subType)
        {
            try
            {
                // The shape range is read once. All indexing below goes through it, or through its
                // first item's GroupItems when one group is selected.
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var range))
                {
                    return new { ok = false, msg = "无法读取当前图形选区，请重新选择图形后再试" };
                }

                int num = range.Count;
                int rgb1 = 0, rgb2 = 0;
                Shape shape1, shape2;

                // 处理单个组合对象
                if (num == 1 && range[1].Type == MsoShapeType.msoGroup)
                {
                    // A single selected group is treated as its own list of items. Three items are
                    // needed so that at least one lies between the first and the last.
                    if (range[1].GroupItems.Count >= 3)
                    {
                        // num becomes the item count, so the processing loop walks GroupItems
                        // 2..num-1. isGroup = true makes ProcessHSLComplementShapes index
                        // range[1].GroupItems instead of range.
                        num = range[1].GroupItems.Count;
                        shape1 = range[1].GroupItems[1];
                        shape2 = range[1].GroupItems[num];
                        rgb1 = 0;
                        rgb2 = 0;

                        // 检查填充色形状
                        if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                            shape1.Fill.Visible == MsoTriState.msoTrue &&
                            (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                            shape2.Fill.Visible == MsoTriState.msoTrue)
                        {
                            // Fill colours are used only when both anchors are AutoShape, Freeform
                            // or Placeholder items with a visible fill.
                            rgb1 = shape1.Fill.ForeColor.RGB;
                            rgb2 = shape2.Fill.ForeColor.RGB;
                        }
                        // 检查线条形状
                        else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                                 (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                                  shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                        {
                            // Otherwise, two line shapes, or two items with a hidden fill and a
                            // visible outline, supply outline colours. Anchors that match neither
                            // test leave rgb1 and rgb2 at 0.
                            rgb1 = shape1.Line.ForeColor.RGB;
                            rgb2 = shape2.Line.ForeColor.RGB;
                        }

                        // When both colours are still 0 their HSL values are equal, so
                        // ProcessHSLComplementShapes returns its 'same HSL' reply and changes
                        // nothing.
                        return await ProcessHSLComplementShapes(range, num, rgb1, rgb2, shape1, shape2, true);
                    }
                    else
                    {
                        // Groups of one or two items stop here with a warning.
                        InfoBox.ShowWarning("组合内需有三个以上形状");
                        return new { ok = false, msg = "组合内需有三个以上形状" };
                    }
                }
                else // 处理多个独立形状
                {
                    // For separate shapes the first and last ShapeRange items are the anchors, and
                    // no minimum count is enforced. One non-group shape is both anchors and stops
                    // at the 'same HSL' check; two shapes leave no middle item, so nothing changes
                    // while completion is still shown.
                    shape1 = range[1];
                    shape2 = range[num];
                    rgb1 = 0;
                    rgb2 = 0;

                    // 检查填充色形状
                    if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                        shape1.Fill.Visible == MsoTriState.msoTrue &&
                        (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                        shape2.Fill.Visible == MsoTriState.msoTrue)
                    {
                        rgb1 = shape1.Fill.ForeColor.RGB;
                        rgb2 = shape2.Fill.ForeColor.RGB;
                    }
                    // 检查线条形状
                    else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                             (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                              shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                    {
                        rgb1 = shape1.Line.ForeColor.RGB;
                        rgb2 = shape2.Line.ForeColor.RGB;
                    }

                    return await ProcessHSLComplementShapes(range, num, rgb1, rgb2, shape1, shape2, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("HSL补色形状处理失败: " + ex.Message, ex);
                return new { ok = false, msg = "HSL补色形状处理失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 处理HSL补色形状
        /// </summary>
        private static async Task<object> ProcessHSLComplementShapes(ShapeRange range, int count, int rgb1, int rgb2, Shape shape1, Shape shape2, bool isGroup)
        {
            try
            {
                // 转换为HSL
                int r1 = rgb1 % 256, g1 = (rgb1 / 256) % 256, b1 = (rgb1 / 256 / 256) % 256;
                // count is the length of the list being recoloured, either the selected shapes or
                // the group's items. Items 2..count-1 receive colours, and the anchors are not
                // written.
                int r2 = rgb2 % 256, g2 = (rgb2 / 256) % 256, b2 = (rgb2 / 256 / 256) % 256;

                int hsl1 = ColorHelper.Rgb2Hsl(r1, g1, b1);
                int hsl2 = ColorHelper.Rgb2Hsl(r2, g2, b2);

                int h1 = hsl1 % 256, s1 = (hsl1 / 256) % 256, l1 = (hsl1 / 256 / 256) % 256;
                int h2 = hsl2 % 256, s2 = (hsl2 / 256) % 256, l2 = (hsl2 / 256 / 256) % 256;

                // This equality check also catches the 0/0 colours that the callers leave when
                // neither anchor test matched.
                if (h1 == h2 && s1 == s2 && l1 == l2)
                {
                    return new { ok = false, msg = "所选的第一个和最后一个颜色的HSL值相同，不能进行HSL补色" };
                }

                // 判断首尾形状是填充色还是线条
                bool isFill = (shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                              shape1.Fill.Visible == MsoTriState.msoTrue &&
                              (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                              shape2.Fill.Visible == MsoTriState.msoTrue;
                // isFill and isLine repeat the callers' anchor tests to decide between
                // Fill.ForeColor and Line.ForeColor; isLine is considered only when isFill is
                // false. The middle items' own types and fill states are not checked before
                // writing.
                bool isLine = !isFill &&
                              ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                               (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                                shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue));

                // This is the same spread-or-cycle split as in ExecuteHSLComplementText. It does
                // not depend on i, so every item takes the same branch.
                int maxStep = Math.Max(Math.Abs(h2 - h1), Math.Max(Math.Abs(s2 - s1), Math.Abs(l2 - l1)));

                for (int i = 2; i < count; i++)
                {
                    int newH, newS, newL;

                    if (maxStep >= count - 2)
                    {
                        // 均匀过渡
                        newH = h1 + (i - 1) * ((h2 - h1) / (count - 1));
                        // Example: h1 = 0, h2 = 90, count 4 gives a step of 90 / 3 = 30 and hues
                        // 30 and 60 for items 2 and 3.
                        newS = s1 + (i - 1) * ((s2 - s1) / (count - 1));
                        newL = l1 + (i - 1) * ((l2 - l1) / (count - 1));
                    }
                    else
                    {
                        // 颜色数量不足，重复使用颜色
                        int stepH = h2 == h1 ? 0 : (i - 1) % (h2 - h1);
                        // Cycling offsets follow the same modulo and sign rules as the text
                        // version, and a channel with equal ends keeps offset 0.
                        int stepS = s2 == s1 ? 0 : (i - 1) % (s2 - s1);
                        int stepL = l2 == l1 ? 0 : (i - 1) % (l2 - l1);

                        if (h2 - h1 < 0) stepH = -stepH;
                        if (i <= Math.Abs(h2 - h1) + 1)
                        {
                            stepH = i % (h2 - h1);
                            if (h2 - h1 < 0) stepH = -stepH;
                        }

                        if (s2 - s1 < 0) stepS = -stepS;
                        if (i <= Math.Abs(s2 - s1) + 1)
                        {
                            stepS = i % (s2 - s1);
                            if (s2 - s1 < 0) stepS = -stepS;
                        }

                        if (l2 - l1 < 0) stepL = -stepL;
                        if (i <= Math.Abs(l2 - l1) + 1)
                        {
                            stepL = i % (l2 - l1);
                            if (l2 - l1 < 0) stepL = -stepL;
                        }

                        newH = h1 + stepH;
                        newS = s1 + stepS;
                        newL = l1 + stepL;
                    }

                    int rgb = ColorHelper.Hsl2Rgb(newH, newS, newL);

                    // In group mode, index i addresses range[1].GroupItems; otherwise it addresses
                    // range itself. Either way it matches the list whose first and last items were
                    // chosen as anchors.
                    if (isFill)
                    {
                        if (isGroup) range[1].GroupItems[i].Fill.ForeColor.RGB = rgb;
                        else range[i].Fill.ForeColor.RGB = rgb;
                    }
                    else if (isLine)
                    {
                        if (isGroup) range[1].GroupItems[i].Line.ForeColor.RGB = rgb;
                        else range[i].Line.ForeColor.RGB = rgb;
                    }
                }

                InfoBox.ShowInfo("HSL补色完成");
                return new { ok = true, msg = "HSL补色完成" };
            }
            catch (Exception ex)
            {
                LogHelper.Error("HSL补色形状处理失败: " + ex.Message, ex);
                return new { ok = false, msg = "HSL补色形状处理失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 执行H色相补色
        /// </summary>
        private static async Task<object> ExecuteHComplement(Selection sel)
        {
            try
            {
                // Text is tried first, then a readable shape range; anything else gets a warning.
                if (PowerPointSelectionGuard.IsTextSelection(sel))
                {
                    return await ExecuteHComplementText(sel);
                }
                else if (IsShapeSelection(sel))
                {
                    return await ExecuteHComplementShapes(sel);
                }
                else
                {
                    InfoBox.ShowWarning("请选择文字或至少3个形状对象");
                    return new { ok = false, msg = "不支持的选择类型，请选择文字或至少3个形状对象" };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("H补色执行失败: " + ex.Message, ex);
                return new { ok = false, msg = "H补色失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 执行H文字补色
        /// </summary>
        private static async Task<object> ExecuteHComplementText(Selection sel)
        {
            try
            {
                var tr = sel.TextRange;
                // count is the UTF-16 length of the selected text; characters 1 and count are the
                // anchors.
                int count = tr.Text.Count();
                int rgb1 = tr.Characters(1).Font.Color.RGB;
                int rgb2 = tr.Characters(count).Font.Color.RGB;

                // 转换为RGB分量
                int r1 = rgb1 % 256, g1 = (rgb1 / 256) % 256, b1 = (rgb1 / 256 / 256) % 256;
                int r2 = rgb2 % 256, g2 = (rgb2 / 256) % 256, b2 = (rgb2 / 256 / 256) % 256;

                // 转换为HSL
                int hsl1 = ColorHelper.Rgb2Hsl(r1, g1, b1);
                int hsl2 = ColorHelper.Rgb2Hsl(r2, g2, b2);

                int h1 = hsl1 % 256, s1 = (hsl1 / 256) % 256, l1 = (hsl1 / 256 / 256) % 256;
                int h2 = hsl2 % 256, s2 = (hsl2 / 256) % 256, l2 = (hsl2 / 256 / 256) % 256;

                // Only hue moves, so only equal hues are rejected. The check also keeps the
                // cycling branch from computing % (h2 - h1) with a zero divisor.
                if (h2 - h1 == 0)
                {
                    InfoBox.ShowWarning("第一个和最后一个颜色的H值相同，无法进行H补色");
                    return new { ok = false, msg = "所选的第一个和最后一个颜色的H值相同，不能进行H补色" };
                }

                // The threshold uses the hue difference alone. Count 6 has 4 middle characters, so
                // a difference of 4 or more is spread evenly and a smaller one cycles.
                if (Math.Abs(h2 - h1) >= count - 2)
                {
                    // Example: h1 = 20, h2 = 60, count 6 gives 40 / 5 = 8 and hues 28, 36, 44, 52.
                    int stepH = (h2 - h1) / (count - 1);
                    for (int i = 2; i < count; i++)
                    {
                        int newH = h1 + (i - 1) * stepH;
                        // The first character's saturation and lightness are reused for every
                        // middle character.
                        int rgb = ColorHelper.Hsl2Rgb(newH, s1, l1);
                        tr.Characters(i).Font.Color.RGB = rgb;
                    }
                }
                else
                {
                    for (int i = 2; i < count; i++)
                    {
                        // Cycling example: h1 = 100, h2 = 102, count 7 (difference 2, five middle
                        // characters) gives offsets 0, 1, 1, 0, 1 for characters 2..6, so hues
                        // 100, 101, 101, 100, 101.
                        int step = (i - 1) % (h2 - h1);
                        if (h2 - h1 < 0) step = -step;
                        if (i <= Math.Abs(h2 - h1) + 1)
                        {
                            step = i % (h2 - h1);
                            if (h2 - h1 < 0) step = -step;
                        }

                        int newH = h1 + step;
                        int rgb = ColorHelper.Hsl2Rgb(newH, s1, l1);
                        tr.Characters(i).Font.Color.RGB = rgb;
                    }
                }

                InfoBox.ShowInfo("H补色完成");
                return new { ok = true, msg = "H补色完成" };
            }
            catch (Exception ex)
            {
                LogHelper.Error("H补色文字处理失败: " + ex.Message, ex);
                return new { ok = false, msg = "H补色文字处理失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 执行H形状补色
        /// </summary>
        private static async Task<object> ExecuteHComplementShapes(Selection sel)
        {
            try
            {
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var range))
                {
                    return new { ok = false, msg = "无法读取当前图形选区，请重新选择图形后再试" };
                }

                // Anchors and lists are chosen as in ExecuteHSLComplementShapes: a single group is
                // walked through GroupItems, and separate shapes use the first and last ShapeRange
                // items.
                int num = range.Count;
                int rgb1 = 0, rgb2 = 0;
                Shape shape1, shape2;

                // 处理单个组合对象
                if (num == 1 && range[1].Type == MsoShapeType.msoGroup)
                {
                    // The group must hold at least three items, so at least one item gets a new
                    // hue.
                    if (range[1].GroupItems.Count >= 3)
                    {
                        num = range[1].GroupItems.Count;
                        shape1 = range[1].GroupItems[1];
                        shape2 = range[1].GroupItems[num];
                        rgb1 = 0;
                        rgb2 = 0;

                        // 检查填充色形状
                        if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                            shape1.Fill.Visible == MsoTriState.msoTrue &&
                            (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                            shape2.Fill.Visible == MsoTriState.msoTrue)
                        {
                            rgb1 = shape1.Fill.ForeColor.RGB;
                            rgb2 = shape2.Fill.ForeColor.RGB;
                        }
                        // 检查线条形状
                        else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                                 (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                                  shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                        {
                            rgb1 = shape1.Line.ForeColor.RGB;
                            rgb2 = shape2.Line.ForeColor.RGB;
                        }

                        // If neither anchor test matches, rgb1 = rgb2 = 0, which
                        // ProcessHComplementShapes rejects as equal hues.
                        return await ProcessHComplementShapes(range, num, rgb1, rgb2, shape1, shape2, true);
                    }
                    else
                    {
                        InfoBox.ShowWarning("组合内需有三个以上形状");
                        return new { ok = false, msg = "组合内需有三个以上形状" };
                    }
                }
                else // 处理多个独立形状
                {
                    shape1 = range[1];
                    shape2 = range[num];
                    rgb1 = 0;
                    rgb2 = 0;

                    // 检查填充色形状
                    if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                        shape1.Fill.Visible == MsoTriState.msoTrue &&
                        (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                        shape2.Fill.Visible == MsoTriState.msoTrue)
                    {
                        rgb1 = shape1.Fill.ForeColor.RGB;
                        rgb2 = shape2.Fill.ForeColor.RGB;
                    }
                    // 检查线条形状
                    else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                             (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                              shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                    {
                        rgb1 = shape1.Line.ForeColor.RGB;
                        rgb2 = shape2.Line.ForeColor.RGB;
                    }

                    return await ProcessHComplementShapes(range, num, rgb1, rgb2, shape1, shape2, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("H补色形状处理失败: " + ex.Message, ex);
                return new { ok = false, msg = "H补色形状处理失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 处理H补色形状
        /// </summary>
        private static async Task<object> ProcessHComplementShapes(ShapeRange range, int count, int rgb1, int rgb2, Shape shape1, Shape shape2, bool isGroup)
        {
            try
            {
                // 转换为HSL
                int r1 = rgb1 % 256, g1 = (rgb1 / 256) % 256, b1 = (rgb1 / 256 / 256) % 256;
                int r2 = rgb2 % 256, g2 = (rgb2 / 256) % 256, b2 = (rgb2 / 256 / 256) % 256;

                int hsl1 = ColorHelper.Rgb2Hsl(r1, g1, b1);
                int hsl2 = ColorHelper.Rgb2Hsl(r2, g2, b2);

                int h1 = hsl1 % 256, s1 = (hsl1 / 256) % 256, l1 = (hsl1 / 256 / 256) % 256;
                int h2 = hsl2 % 256, s2 = (hsl2 / 256) % 256, l2 = (hsl2 / 256 / 256) % 256;

                // Equal hues return here, including the 0/0 case. The check also protects the
                // modulo in the cycling branch.
                if (h2 - h1 == 0)
                {
                    InfoBox.ShowWarning("第一个和最后一个颜色的H值相同，无法进行H补色");
                    return new { ok = false, msg = "所选的第一个和最后一个颜色的H值相同，不能进行H补色" };
                }

                // This is the same hue-only threshold as in the text version, measured against
                // count - 2 middle items.
                if (Math.Abs(h2 - h1) >= count - 2)
                {
                    // The hue step is computed once with integer division; saturation and
                    // lightness stay at the first anchor's values.
                    int stepH = (h2 - h1) / (count - 1);
                    for (int i = 2; i < count; i++)
                    {
                        int newH = h1 + (i - 1) * stepH;
                        int rgb = ColorHelper.Hsl2Rgb(newH, s1, l1);

                        // The fill-or-outline choice is re-evaluated from the two anchors for
                        // every item, which costs several COM property reads per item. The middle
                        // item's own kind is not consulted.
                        if (isGroup)
                        {
                            if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                                shape1.Fill.Visible == MsoTriState.msoTrue &&
                                (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                                shape2.Fill.Visible == MsoTriState.msoTrue)
                            {
                                range[1].GroupItems[i].Fill.ForeColor.RGB = rgb;
                            }
                            else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                                     (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                                      shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                            {
                                range[1].GroupItems[i].Line.ForeColor.RGB = rgb;
                            }
                        }
                        else
                        {
                            if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                                shape1.Fill.Visible == MsoTriState.msoTrue &&
                                (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                                shape2.Fill.Visible == MsoTriState.msoTrue)
                            {
                                range[i].Fill.ForeColor.RGB = rgb;
                            }
                            else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                                     (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                                      shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                            {
                                range[i].Line.ForeColor.RGB = rgb;
                            }
                        }
                    }
                }
                else
                {
                    // Cycling uses the same modulo and sign rules as ExecuteHComplementText.
                    for (int i = 2; i < count; i++)
                    {
                        int step = (i - 1) % (h2 - h1);
                        if (h2 - h1 < 0) step = -step;
                        if (i <= Math.Abs(h2 - h1) + 1)
                        {
                            step = i % (h2 - h1);
                            if (h2 - h1 < 0) step = -step;
                        }

                        int newH = h1 + step;
                        int rgb = ColorHelper.Hsl2Rgb(newH, s1, l1);

                        if (isGroup)
                        {
                            if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                                shape1.Fill.Visible == MsoTriState.msoTrue &&
                                (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                                shape2.Fill.Visible == MsoTriState.msoTrue)
                            {
                                range[1].GroupItems[i].Fill.ForeColor.RGB = rgb;
                            }
                            else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                                     (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                                      shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                            {
                                range[1].GroupItems[i].Line.ForeColor.RGB = rgb;
                            }
                        }
                        else
                        {
                            if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                                shape1.Fill.Visible == MsoTriState.msoTrue &&
                                (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                                shape2.Fill.Visible == MsoTriState.msoTrue)
                            {
                                range[i].Fill.ForeColor.RGB = rgb;
                            }
                            else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                                     (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                                      shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                            {
                                range[i].Line.ForeColor.RGB = rgb;
                            }
                        }
                    }
                }

                InfoBox.ShowInfo("H补色完成");
                return new { ok = true, msg = "H补色完成" };
            }
            catch (Exception ex)
            {
                LogHelper.Error("H补色形状处理失败: " + ex.Message, ex);
                return new { ok = false, msg = "H补色形状处理失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 执行RGB补色
        /// </summary>
        private static async Task<object> ExecuteRGBComplement(Selection sel, string subType)
        {
            try
            {
                // 文字处理
                if (PowerPointSelectionGuard.IsTextSelection(sel))
                {
                    var tr = sel.TextRange;
                    int count = tr.Text.Count();
                    // The anchors are the first and last characters. The split below uses the same
                    // low-byte-red layout as the HSL handlers.
                    int rgb1 = tr.Characters(1).Font.Color.RGB;
                    int rgb2 = tr.Characters(count).Font.Color.RGB;

                    // 转换为RGB分量
                    int r1 = rgb1 % 256, g1 = (rgb1 / 256) % 256, b1 = (rgb1 / 256 / 256) % 256;
                    int r2 = rgb2 % 256, g2 = (rgb2 / 256) % 256, b2 = (rgb2 / 256 / 256) % 256;

                    // This check compares all three channels. A single-channel subType can pass
                    // here and still stop inside its helper when its own channel is equal.
                    if (r2 == r1 && g2 == g1 && b2 == b1)
                    {
                        return new { ok = false, msg = "所选的第一个和最后一个颜色的RGB值相同，不能进行RGB补色" };
                    }

                    // Each text helper gets only what it needs: the full mode gets both colours,
                    // and a single-channel mode gets the first colour plus the end value of its
                    // channel.
                    switch (subType)
                    {
                        case "rgb":
                            return await ExecuteRGBFullComplement(tr, count, r1, g1, b1, r2, g2, b2);
                        case "r":
                            return await ExecuteRComplement(tr, count, r1, g1, b1, r2);
                        case "g":
                            return await ExecuteGComplement(tr, count, r1, g1, b1, g2);
                        case "b":
                            return await ExecuteBComplement(tr, count, r1, g1, b1, b2);
                        default:
                            return new { ok = false, msg = "未知的RGB补色类型" };
                    }
                }

                // 形状处理
                if (IsShapeSelection(sel))
                {
                    if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var range))
                    {
                        return new { ok = false, msg = "无法读取当前图形选区，请重新选择图形后再试" };
                    }

                    int num = range.Count;
                    // As in the HSL handlers, one selected group is processed through its items.
                    bool isGroup = num == 1 && range[1].Type == MsoShapeType.msoGroup;
                    Shape shape1, shape2;

                    if (isGroup)
                    {
                        // Groups need at least three items; separate shapes have no minimum here.
                        if (range[1].GroupItems.Count < 3)
                        {
                            InfoBox.ShowWarning("组合内需有三个以上形状");
                            return new { ok = false, msg = "组合内需有三个以上形状" };
                        }

                        // num switches to the item count, so the helpers walk GroupItems 2..num-1.
                        num = range[1].GroupItems.Count;
                        shape1 = range[1].GroupItems[1];
                        shape2 = range[1].GroupItems[num];
                    }
                    else
                    {
                        shape1 = range[1];
                        shape2 = range[num];
                    }

                    int rgb1 = 0, rgb2 = 0;

                    // 检查填充色形状
                    if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                        shape1.Fill.Visible == MsoTriState.msoTrue &&
                        (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                        shape2.Fill.Visible == MsoTriState.msoTrue)
                    {
                        // Anchor colours come from fills when both anchors are filled shapes of
                        // the accepted types. Otherwise they come from outlines when both anchors
                        // are lines or outline-only, and if neither holds they stay 0.
                        rgb1 = shape1.Fill.ForeColor.RGB;
                        rgb2 = shape2.Fill.ForeColor.RGB;
                    }
                    // 检查线条形状
                    else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                             (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                              shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                    {
                        rgb1 = shape1.Line.ForeColor.RGB;
                        rgb2 = shape2.Line.ForeColor.RGB;
                    }

                    int r1 = rgb1 % 256, g1 = (rgb1 / 256) % 256, b1 = (rgb1 / 256 / 256) % 256;
                    int r2 = rgb2 % 256, g2 = (rgb2 / 256) % 256, b2 = (rgb2 / 256 / 256) % 256;

                    // Equal colours, including the 0/0 case, return here before any helper runs.
                    if (r2 == r1 && g2 == g1 && b2 == b1)
                    {
                        return new { ok = false, msg = "所选的第一个和最后一个颜色的RGB值相同，不能进行RGB补色" };
                    }

                    // The shape helpers write the computed value into each middle item's
                    // Fill.ForeColor.
                    switch (subType)
                    {
                        case "rgb":
                            return await ExecuteRGBFullComplementForShapes(range, num, r1, g1, b1, r2, g2, b2, isGroup);
                        case "r":
                            return await ExecuteRComplementForShapes(range, num, r1, g1, b1, r2, isGroup);
                        case "g":
                            return await ExecuteGComplementForShapes(range, num, r1, g1, b1, g2, isGroup);
                        case "b":
                            return await ExecuteBComplementForShapes(range, num, r1, g1, b1, b2, isGroup);
                        default:
                            return new { ok = false, msg = "未知的RGB补色类型" };
                    }
                }

                // Reached only when the selection is neither text nor a readable shape range. The
                // reply reports ok = true, and nothing has been changed.
                return new { ok = true, msg = "RGB补色完成 - " + subType };
            }
            catch (Exception ex)
            {
                // Errors here go back to the page only; they are neither logged nor shown in an
                // InfoBox.
                return new { ok = false, msg = ex.Message };
            }
        }

        /// <summary>
        /// 执行随机填色
        /// </summary>
        private static async Task<object> ExecuteRandomColor(Selection sel, string subType)
        {
            try
            {
                LogHelper.Info("开始执行随机填色，子类型: " + subType);

                // 检查选择类型
                if (sel.Type == PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowWarning("请选择文字或至少3个形状对象");
                    return new { ok = false, msg = "支持的情形有：\n1.选中至少3个纯色形状，且第1个形状不能是组合\n2.只选中一个组合，且组合内有三个形状\n3.选中一个组合内三个以上形状\n4.选中文字" };
                }

                // 'solid' draws random colours between the anchors for the middle items only.
                // 'transparent' gives every character or item a random transparency, the ends
                // included.
                switch (subType)
                {
                    case "solid": // 随机纯色
                        return await ExecuteRandomSolidColor(sel);

                    case "transparent": // 随机填充透明
                        return await ExecuteRandomTransparent(sel);

                    default:
                        InfoBox.ShowError("不支持的随机填色类型: " + subType);
                        return new { ok = false, msg = "不支持的随机填色类型: " + subType };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("随机填色执行失败: " + ex.Message, ex);
                InfoBox.ShowError("随机填色失败: " + ex.Message);
                return new { ok = false, msg = "随机填色失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 执行随机纯色
        /// </summary>
        private static async Task<object> ExecuteRandomSolidColor(Selection sel)
        {
            try
            {
                // 文本处理
                if (PowerPointSelectionGuard.IsTextSelection(sel))
                {
                    return await ExecuteRandomSolidColorText(sel);
                }
                // 形状处理
                else if (IsShapeSelection(sel))
                {
                    return await ExecuteRandomSolidColorShapes(sel);
                }
                else
                {
                    InfoBox.ShowWarning("请选择文字或至少3个形状对象");
                    return new { ok = false, msg = "不支持的选择类型，请选择文字或至少3个形状对象" };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("随机纯色执行失败: " + ex.Message, ex);
                return new { ok = false, msg = "随机纯色失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 执行随机纯色文本处理
        /// </summary>
        private static async Task<object> ExecuteRandomSolidColorText(Selection sel)
        {
            try
            {
                var tr = sel.TextRange;
                int count = tr.Text.Count();
                int rgb1 = tr.Characters(1).Font.Color.RGB;
                int rgb2 = tr.Characters(count).Font.Color.RGB;

                // Here the anchors are compared as raw RGB integers, while the HSL handlers
                // compare unpacked HSL values.
                if (rgb1 != rgb2)
                {
                    // 转换为RGB分量
                    int r1 = rgb1 % 256, g1 = (rgb1 / 256) % 256, b1 = (rgb1 / 256 / 256) % 256;
                    int r2 = rgb2 % 256, g2 = (rgb2 / 256) % 256, b2 = (rgb2 / 256 / 256) % 256;

                    // 转换为HSL
                    int hsl1 = ColorHelper.Rgb2Hsl(r1, g1, b1);
                    int hsl2 = ColorHelper.Rgb2Hsl(r2, g2, b2);

                    int h1 = hsl1 % 256, s1 = (hsl1 / 256) % 256, l1 = (hsl1 / 256 / 256) % 256;
                    int h2 = hsl2 % 256, s2 = (hsl2 / 256) % 256, l2 = (hsl2 / 256 / 256) % 256;

                    // One Random instance serves the whole call, so all draws come from a single
                    // sequence.
                    Random random = new Random();

                    // 在两个颜色之间随机生成新颜色
                    int hMin = Math.Min(h1, h2), hMax = Math.Max(h1, h2);
                    // Each range spans the two anchors in either order. Example: h1 = 200, h2 = 40
                    // gives hues between 40 and 200, so the hue range never wraps past 255 to 0.
                    int sMin = Math.Min(s1, s2), sMax = Math.Max(s1, s2);
                    int lMin = Math.Min(l1, l2), lMax = Math.Max(l1, l2);

                    for (int i = 2; i < count; i++) // 从第2个字符开始到倒数第2个字符
                    {
                        // The three channels are drawn independently, and the (int) cast drops any
                        // fractional part, so any mix of hue, saturation and lightness within the
                        // ranges can result.
                        int newH = (int)PowerPointSelectionGuard.GetRandomValue(random, hMin, hMax);
                        int newS = (int)PowerPointSelectionGuard.GetRandomValue(random, sMin, sMax);
                        int newL = (int)PowerPointSelectionGuard.GetRandomValue(random, lMin, lMax);

                        int newRgb = ColorHelper.Hsl2Rgb(newH, newS, newL);
                        tr.Characters(i).Font.Color.RGB = newRgb;
                    }
                }
                else
                {
                    InfoBox.ShowWarning("第一个和最后一个颜色相同，无法进行随机补色");
                    return new { ok = false, msg = "所选的第一个和最后一个颜色的RGB值相同，不能进行随机补色" };
                }

                InfoBox.ShowInfo("随机纯色完成");
                return new { ok = true, msg = "随机纯色完成" };
            }
            catch (Exception ex)
            {
                LogHelper.Error("随机纯色文字处理失败: " + ex.Message, ex);
                return new { ok = false, msg = "随机纯色文字处理失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 执行随机纯色形状处理
        /// </summary>
        private static async Task<object> ExecuteRandomSolidColorShapes(Selection sel)
        {
            try
            {
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var range))
                {
                    return new { ok = false, msg = "无法读取当前图形选区，请重新选择图形后再试" };
                }

                int num = range.Count;
                int rgb1 = 0, rgb2 = 0;
                Shape shape1, shape2;

                // 处理组合对象
                if (num == 1 && range[1].Type == MsoShapeType.msoGroup)
                {
                    // For one selected group, the item count replaces num before the three-item
                    // check.
                    num = range[1].GroupItems.Count;
                    if (num >= 3)
                    {
                        shape1 = range[1].GroupItems[1];
                        shape2 = range[1].GroupItems[num];
                        rgb1 = 0;
                        rgb2 = 0;

                        // 检查填充色形状
                        if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                            shape1.Fill.Visible == MsoTriState.msoTrue &&
                            (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                            shape2.Fill.Visible == MsoTriState.msoTrue)
                        {
                            rgb1 = shape1.Fill.ForeColor.RGB;
                            rgb2 = shape2.Fill.ForeColor.RGB;
                        }
                        // 检查线条形状
                        else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                                 (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                                  shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                        {
                            rgb1 = shape1.Line.ForeColor.RGB;
                            rgb2 = shape2.Line.ForeColor.RGB;
                        }

                        return await ProcessRandomSolidColorShapes(range, num, rgb1, rgb2, shape1, shape2, true);
                    }
                    else
                    {
                        InfoBox.ShowWarning("组合内需有三个以上形状");
                        return new { ok = false, msg = "组合内需有三个以上形状" };
                    }
                }
                else // 处理多个独立形状
                {
                    // Separate shapes have no minimum. Two shapes leave no middle item, and one
                    // shape is both of its own anchors, which ProcessRandomSolidColorShapes
                    // rejects as equal.
                    shape1 = range[1];
                    shape2 = range[num];
                    rgb1 = 0;
                    rgb2 = 0;

                    // 检查填充色形状
                    if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                        shape1.Fill.Visible == MsoTriState.msoTrue &&
                        (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                        shape2.Fill.Visible == MsoTriState.msoTrue)
                    {
                        rgb1 = shape1.Fill.ForeColor.RGB;
                        rgb2 = shape2.Fill.ForeColor.RGB;
                    }
                    // 检查线条形状
                    else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                             (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                              shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                    {
                        rgb1 = shape1.Line.ForeColor.RGB;
                        rgb2 = shape2.Line.ForeColor.RGB;
                    }

                    return await ProcessRandomSolidColorShapes(range, num, rgb1, rgb2, shape1, shape2, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("随机纯色形状处理失败: " + ex.Message, ex);
                return new { ok = false, msg = "随机纯色形状处理失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 处理随机纯色形状
        /// </summary>
        private static async Task<object> ProcessRandomSolidColorShapes(ShapeRange range, int count, int rgb1, int rgb2, Shape shape1, Shape shape2, bool isGroup)
        {
            try
            {
                // Equal anchors, including the 0/0 colours left when neither the fill nor the
                // outline test matched, stop here before anything is drawn.
                if (rgb2 == rgb1)
                {
                    InfoBox.ShowWarning("第一个和最后一个颜色相同，无法进行随机补色");
                    return new { ok = false, msg = "所选的第一个和最后一个颜色的RGB值相同，不能进行随机补色" };
                }

                // 转换为RGB分量
                int r1 = rgb1 % 256, g1 = (rgb1 / 256) % 256, b1 = (rgb1 / 256 / 256) % 256;
                int r2 = rgb2 % 256, g2 = (rgb2 / 256) % 256, b2 = (rgb2 / 256 / 256) % 256;

                // 转换为HSL
                int hsl1 = ColorHelper.Rgb2Hsl(r1, g1, b1);
                int hsl2 = ColorHelper.Rgb2Hsl(r2, g2, b2);

                int h1 = hsl1 % 256, s1 = (hsl1 / 256) % 256, l1 = (hsl1 / 256 / 256) % 256;
                int h2 = hsl2 % 256, s2 = (hsl2 / 256) % 256, l2 = (hsl2 / 256 / 256) % 256;

                Random random = new Random();

                // 在两个颜色之间随机生成新颜色
                int hMin = Math.Min(h1, h2), hMax = Math.Max(h1, h2);
                // The ranges work as in ExecuteRandomSolidColorText: a minimum and maximum per
                // channel, with no hue wrap.
                int sMin = Math.Min(s1, s2), sMax = Math.Max(s1, s2);
                int lMin = Math.Min(l1, l2), lMax = Math.Max(l1, l2);

                // Items 2..count-1 are recoloured; the anchors keep their colours.
                for (int i = 2; i < count; i++) // 从第2个形状开始到倒数第2个形状
                {
                    int newH = (int)PowerPointSelectionGuard.GetRandomValue(random, hMin, hMax);
                    int newS = (int)PowerPointSelectionGuard.GetRandomValue(random, sMin, sMax);
                    int newL = (int)PowerPointSelectionGuard.GetRandomValue(random, lMin, lMax);

                    int newRgb = ColorHelper.Hsl2Rgb(newH, newS, newL);

                    // Fill versus outline is re-evaluated from the anchors for each item, as in
                    // the H, S and L processors.
                    if (isGroup)
                    {
                        if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                            shape1.Fill.Visible == MsoTriState.msoTrue &&
                            (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                            shape2.Fill.Visible == MsoTriState.msoTrue)
                        {
                            range[1].GroupItems[i].Fill.ForeColor.RGB = newRgb;
                        }
                        else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                                 (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                                  shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                        {
                            range[1].GroupItems[i].Line.ForeColor.RGB = newRgb;
                        }
                    }
                    else
                    {
                        if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                            shape1.Fill.Visible == MsoTriState.msoTrue &&
                            (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                            shape2.Fill.Visible == MsoTriState.msoTrue)
                        {
                            range[i].Fill.ForeColor.RGB = newRgb;
                        }
                        else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                                 (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                                  shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                        {
                            range[i].Line.ForeColor.RGB = newRgb;
                        }
                    }
                }

                InfoBox.ShowInfo("随机纯色完成");
                return new { ok = true, msg = "随机纯色完成" };
            }
            catch (Exception ex)
            {
                LogHelper.Error("随机纯色形状处理失败: " + ex.Message, ex);
                return new { ok = false, msg = "随机纯色形状处理失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 执行随机填充透明
        /// </summary>
        private static async Task<object> ExecuteRandomTransparent(Selection sel)
        {
            try
            {
                if (PowerPointSelectionGuard.IsTextSelection(sel))
                {
                    return await ExecuteRandomTransparentText(sel);
                }
                else if (IsShapeSelection(sel))
                {
                    return await ExecuteRandomTransparentShapes(sel);
                }
                else
                {
                    // Unsupported selections get a reply without an InfoBox warning.
                    return new { ok = false, msg = "不支持的选择类型，请选择文字或形状对象" };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("随机填充透明执行失败: " + ex.Message, ex);
                return new { ok = false, msg = "随机填充透明失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 执行随机填充透明文本处理
        /// </summary>
        private static async Task<object> ExecuteRandomTransparentText(Selection sel)
        {
            try
            {
                // The text selection is resolved to its shape. The first shape's TextFrame2 is
                // used, and its whole TextRange is processed, not only the selected characters.
                if (!PowerPointSelectionGuard.TryGetTextOrShapeRange(sel, out var textTargetRange))
                {
                    return new { ok = false, msg = "当前选择无法获取文本所属形状，请重新选中文字或文本框" };
                }

                var textFrame = textTargetRange[1].TextFrame2;
                // A missing frame or text range, or fewer than one character, ends with an ok =
                // false reply before anything is read.
                if (textFrame == null ||
                    textFrame.TextRange == null ||
                    textFrame.TextRange.get_Characters(-1, -1).Count < 1)
                {
                    return new { ok = false, msg = "所选文本框中没有可处理的文字" };
                }

                var tr = textFrame.TextRange;
                int count = tr.get_Characters(-1, -1).Count;

                // min and max start at the first character's Font.Fill.Transparency and are
                // widened over characters 2..count.
                float minTransparency = tr.get_Characters(1, -1).Font.Fill.Transparency;
                float maxTransparency = tr.get_Characters(1, -1).Font.Fill.Transparency;

                // 查找最小和最大透明度
                for (int i = 2; i <= count; i++)
                {
                    float transparency = tr.get_Characters(i, -1).Font.Fill.Transparency;
                    minTransparency = Math.Min(transparency, minTransparency);
                    maxTransparency = Math.Max(transparency, maxTransparency);
                }

                Random random = new Random();

                // When all characters share one transparency there is no range to draw from. Each
                // character then gets random.Next(0, 100) / 100, a value from 0.00 to 0.99 in
                // steps of 0.01.
                if (minTransparency == maxTransparency)
                {
                    // 所有字符的透明度相同，全部随机化
                    for (int i = 1; i <= count; i++)
                    {
                        float randomTransparency = (float)random.Next(0, 100);
                        // (i - i + 1) evaluates to 1, so the value written is randomTransparency /
                        // 100.
                        tr.get_Characters(i, -1).Font.Fill.Transparency = (i - i + 1) * (randomTransparency / 100);
                    }
                }
                else
                {
                    // 随机化范围内的字符
                    for (int i = 1; i <= count; i++)
                    {
                        // Otherwise values are drawn between the existing extremes, scaled by 100
                        // for GetRandomValue and divided back. Example: extremes 0.2 and 0.6 give
                        // draws between 20 and 60, written as 0.20 to 0.60. Every character is
                        // rewritten, the first and last included.
                        float randomTransparency = PowerPointSelectionGuard.GetRandomValue(random, minTransparency * 100, maxTransparency * 100);
                        tr.get_Characters(i, -1).Font.Fill.Transparency = (i - i + 1) * (randomTransparency / 100);
                    }
                }

                InfoBox.ShowInfo("随机填充透明完成");
                return new { ok = true, msg = "随机填充透明完成" };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"随机填充透明文字处理失败: {ex.Message}", ex);
                return new { ok = false, msg = $"随机填充透明文字处理失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// 执行随机填充透明形状处理
        /// </summary>
        private static async Task<object> ExecuteRandomTransparentShapes(Selection sel)
        {
            try
            {
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var range))
                {
                    return new { ok = false, msg = "无法读取当前图形选区，请重新选择图形后再试" };
                }

                int count = range.Count;

                // 处理组合对象
                if (count == 1 && range[1].Type == MsoShapeType.msoGroup)
                {
                    // A single group uses all its items with no minimum count, and min and max are
                    // taken over every item.
                    count = range[1].GroupItems.Count;
                    // Only the first item decides fill versus outline for the whole group. The
                    // fill test here accepts AutoShape and Freeform but not Placeholder, unlike
                    // the colour handlers.
                    var firstItem = range[1].GroupItems[1];

                    // Both stay 0 when the first item passes neither test. They are then equal,
                    // the equal branch finds no matching test either, and nothing is written
                    // although completion is still shown.
                    float minTransparency = 0, maxTransparency = 0;

                    // 处理填充形状
                    if ((firstItem.Type == MsoShapeType.msoAutoShape || firstItem.Type == MsoShapeType.msoFreeform) &&
                        firstItem.Fill.Visible == MsoTriState.msoTrue)
                    {
                        minTransparency = range[1].GroupItems[1].Fill.Transparency;
                        maxTransparency = range[1].GroupItems[1].Fill.Transparency;

                        for (int i = 2; i <= count; i++)
                        {
                            float transparency = range[1].GroupItems[i].Fill.Transparency;
                            minTransparency = Math.Min(transparency, minTransparency);
                            maxTransparency = Math.Max(transparency, maxTransparency);
                        }
                    }
                    // 处理线条形状
                    else if (firstItem.Type == MsoShapeType.msoLine ||
                             (firstItem.Fill.Visible == MsoTriState.msoFalse && firstItem.Line.Visible == MsoTriState.msoTrue))
                    {
                        minTransparency = range[1].GroupItems[1].Line.Transparency;
                        maxTransparency = range[1].GroupItems[1].Line.Transparency;

                        for (int i = 2; i <= count; i++)
                        {
                            float transparency = range[1].GroupItems[i].Line.Transparency;
                            minTransparency = Math.Min(transparency, minTransparency);
                            maxTransparency = Math.Max(transparency, maxTransparency);
                        }
                    }

                    Random random = new Random();

                    // These are the same two modes as in the text version: if all values are
                    // equal, each item gets random.Next(0, 100) / 100; otherwise each gets a draw
                    // between the existing minimum and maximum.
                    if (minTransparency == maxTransparency)
                    {
                        // 全部随机化
                        if ((firstItem.Type == MsoShapeType.msoAutoShape || firstItem.Type == MsoShapeType.msoFreeform) &&
                            firstItem.Fill.Visible == MsoTriState.msoTrue)
                        {
                            for (int i = 1; i <= count; i++)
                            {
                                float randomTransparency = (float)random.Next(0, 100);
                                // (i - i + 1) is 1, so each item's fill transparency becomes
                                // randomTransparency / 100.
                                range[1].GroupItems[i].Fill.Transparency = (i - i + 1) * (randomTransparency / 100);
                            }
                        }
                        else if (firstItem.Type == MsoShapeType.msoLine ||
                                 (firstItem.Fill.Visible == MsoTriState.msoFalse && firstItem.Line.Visible == MsoTriState.msoTrue))
                        {
                            for (int i = 1; i <= count; i++)
                            {
                                float randomTransparency = (float)random.Next(0, 100);
                                range[1].GroupItems[i].Line.Transparency = (i - i + 1) * (randomTransparency / 100);
                            }
                        }
                    }
                    else
                    {
                        // 随机化范围内
                        if ((firstItem.Type == MsoShapeType.msoAutoShape || firstItem.Type == MsoShapeType.msoFreeform) &&
                            firstItem.Fill.Visible == MsoTriState.msoTrue)
                        {
                            for (int i = 1; i <= count; i++)
                            {
                                // Example: minimum 0.1 and maximum 0.5 give draws between 10 and
                                // 50, stored as 0.10 to 0.50.
                                float randomTransparency = PowerPointSelectionGuard.GetRandomValue(random, minTransparency * 100, maxTransparency * 100);
                                range[1].GroupItems[i].Fill.Transparency = (i - i + 1) * (randomTransparency / 100);
                            }
                        }
                        else if (firstItem.Type == MsoShapeType.msoLine ||
                                 (firstItem.Fill.Visible == MsoTriState.msoFalse && firstItem.Line.Visible == MsoTriState.msoTrue))
                        {
                            for (int i = 1; i <= count; i++)
                            {
                                float randomTransparency = PowerPointSelectionGuard.GetRandomValue(random, minTransparency * 100, maxTransparency * 100);
                                range[1].GroupItems[i].Line.Transparency = (i - i + 1) * (randomTransparency / 100);
                            }
                        }
                    }
                }
                else // 处理多个独立形状
                {
                    // Reading requires both the first and the last shape to pass the fill test (or
                    // the outline test), but the writing step below tests only the first shape. If
                    // the first is filled and the last is not, min and max stay 0, and every
                    // shape's fill transparency is then drawn from 0.00 to 0.99.
                    var firstShape = range[1];
                    var lastShape = range[count];
                    float minTransparency = 0, maxTransparency = 0;

                    // 处理填充形状
                    if ((firstShape.Type == MsoShapeType.msoAutoShape || firstShape.Type == MsoShapeType.msoFreeform) &&
                        firstShape.Fill.Visible == MsoTriState.msoTrue &&
                        (lastShape.Type == MsoShapeType.msoAutoShape || lastShape.Type == MsoShapeType.msoFreeform) &&
                        lastShape.Fill.Visible == MsoTriState.msoTrue)
                    {
                        minTransparency = range[1].Fill.Transparency;
                        maxTransparency = range[1].Fill.Transparency;

                        for (int i = 2; i <= count; i++)
                        {
                            float transparency = range[i].Fill.Transparency;
                            minTransparency = Math.Min(transparency, minTransparency);
                            maxTransparency = Math.Max(transparency, maxTransparency);
                        }
                    }
                    // 处理线条形状
                    else if ((firstShape.Type == MsoShapeType.msoLine && lastShape.Type == MsoShapeType.msoLine) ||
                             (firstShape.Fill.Visible == MsoTriState.msoFalse && firstShape.Line.Visible == MsoTriState.msoTrue &&
                              lastShape.Fill.Visible == MsoTriState.msoFalse && lastShape.Line.Visible == MsoTriState.msoTrue))
                    {
                        minTransparency = range[1].Line.Transparency;
                        maxTransparency = range[1].Line.Transparency;

                        for (int i = 2; i <= count; i++)
                        {
                            float transparency = range[i].Line.Transparency;
                            minTransparency = Math.Min(transparency, minTransparency);
                            maxTransparency = Math.Max(transparency, maxTransparency);
                        }
                    }

                    Random random = new Random();

                    if (minTransparency == maxTransparency)
                    {
                        // 全部随机化
                        if ((firstShape.Type == MsoShapeType.msoAutoShape || firstShape.Type == MsoShapeType.msoFreeform) &&
                            firstShape.Fill.Visible == MsoTriState.msoTrue)
                        {
                            // As in the group branch, all items are rewritten, the first and last
                            // included.
                            for (int i = 1; i <= count; i++)
                            {
                                float randomTransparency = (float)random.Next(0, 100);
                                range[i].Fill.Transparency = (i - i + 1) * (randomTransparency / 100);
                            }
                        }
                        else if (firstShape.Type == MsoShapeType.msoLine ||
                                 (firstShape.Fill.Visible == MsoTriState.msoFalse && firstShape.Line.Visible == MsoTriState.msoTrue))
                        {
                            for (int i = 1; i <= count; i++)
                            {
                                float randomTransparency = (float)random.Next(0, 100);
                                range[i].Line.Transparency = (i - i + 1) * (randomTransparency / 100);
                            }
                        }
                    }
                    else
                    {
                        // 随机化范围内
                        if ((firstShape.Type == MsoShapeType.msoAutoShape || firstShape.Type == MsoShapeType.msoFreeform) &&
                            firstShape.Fill.Visible == MsoTriState.msoTrue)
                        {
                            for (int i = 1; i <= count; i++)
                            {
                                float randomTransparency = PowerPointSelectionGuard.GetRandomValue(random, minTransparency * 100, maxTransparency * 100);
                                range[i].Fill.Transparency = (i - i + 1) * (randomTransparency / 100);
                            }
                        }
                        else if (firstShape.Type == MsoShapeType.msoLine ||
                                 (firstShape.Fill.Visible == MsoTriState.msoFalse && firstShape.Line.Visible == MsoTriState.msoTrue))
                        {
                            for (int i = 1; i <= count; i++)
                            {
                                float randomTransparency = PowerPointSelectionGuard.GetRandomValue(random, minTransparency * 100, maxTransparency * 100);
                                range[i].Line.Transparency = (i - i + 1) * (randomTransparency / 100);
                            }
                        }
                    }
                }

                InfoBox.ShowInfo("随机填充透明完成");
                return new { ok = true, msg = "随机填充透明完成" };
            }
            catch (Exception ex)
            {
                LogHelper.Error($"随机填充透明形状处理失败: {ex.Message}", ex);
                return new { ok = false, msg = $"随机填充透明形状处理失败: {ex.Message}" };
            }
        }

        /// <summary>
        /// 执行S饱和度补色
        /// </summary>
        private static async Task<object> ExecuteSComplement(Selection sel)
        {
            try
            {
                if (PowerPointSelectionGuard.IsTextSelection(sel))
                {
                    return await ExecuteSComplementText(sel);
                }
                else if (IsShapeSelection(sel))
                {
                    return await ExecuteSComplementShapes(sel);
                }
                else
                {
                    InfoBox.ShowWarning("请选择文字或至少3个形状对象");
                    return new { ok = false, msg = "不支持的选择类型，请选择文字或至少3个形状对象" };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("S补色执行失败: " + ex.Message, ex);
                return new { ok = false, msg = "S补色失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 执行S文字补色
        /// </summary>
        private static async Task<object> ExecuteSComplementText(Selection sel)
        {
            try
            {
                var tr = sel.TextRange;
                int count = tr.Text.Count();
                int rgb1 = tr.Characters(1).Font.Color.RGB;
                int rgb2 = tr.Characters(count).Font.Color.RGB;

                // 转换为RGB分量
                int r1 = rgb1 % 256, g1 = (rgb1 / 256) % 256, b1 = (rgb1 / 256 / 256) % 256;
                int r2 = rgb2 % 256, g2 = (rgb2 / 256) % 256, b2 = (rgb2 / 256 / 256) % 256;

                // 转换为HSL
                int hsl1 = ColorHelper.Rgb2Hsl(r1, g1, b1);
                int hsl2 = ColorHelper.Rgb2Hsl(r2, g2, b2);

                int h1 = hsl1 % 256, s1 = (hsl1 / 256) % 256, l1 = (hsl1 / 256 / 256) % 256;
                int h2 = hsl2 % 256, s2 = (hsl2 / 256) % 256, l2 = (hsl2 / 256 / 256) % 256;

                // Only saturation moves. Equal saturations are rejected, which also prevents a
                // zero divisor in the cycling branch.
                if (s2 - s1 == 0)
                {
                    InfoBox.ShowWarning("第一个和最后一个颜色的S值相同，无法进行S补色");
                    return new { ok = false, msg = "所选的第一个和最后一个颜色的S值相同，不能进行S补色" };
                }

                // The threshold compares the saturation difference alone with the number of middle
                // characters, count - 2.
                if (Math.Abs(s2 - s1) >= count - 2)
                {
                    // Example: s1 = 50, s2 = 200, count 4 gives 150 / 3 = 50 and saturations 100
                    // and 150. Hue and lightness stay at the first character's values.
                    int stepS = (s2 - s1) / (count - 1);
                    for (int i = 2; i < count; i++)
                    {
                        int newS = s1 + (i - 1) * stepS;
                        int rgb = ColorHelper.Hsl2Rgb(h1, newS, l1);
                        tr.Characters(i).Font.Color.RGB = rgb;
                    }
                }
                else
                {
                    for (int i = 2; i < count; i++)
                    {
                        // Cycling with a falling difference: s1 = 80, s2 = 78, count 6 gives
                        // offsets 0, -1, -1, 0 for characters 2..5, so saturations 80, 79, 79, 80.
                        int step = (i - 1) % (s2 - s1);
                        if (s2 - s1 < 0) step = -step;
                        if (i <= Math.Abs(s2 - s1) + 1)
                        {
                            step = i % (s2 - s1);
                            if (s2 - s1 < 0) step = -step;
                        }

                        int newS = s1 + step;
                        int rgb = ColorHelper.Hsl2Rgb(h1, newS, l1);
                        tr.Characters(i).Font.Color.RGB = rgb;
                    }
                }

                InfoBox.ShowInfo("S补色完成");
                return new { ok = true, msg = "S补色完成" };
            }
            catch (Exception ex)
            {
                LogHelper.Error("S补色文字处理失败: " + ex.Message, ex);
                return new { ok = false, msg = "S补色文字处理失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 执行S形状补色
        /// </summary>
        private static async Task<object> ExecuteSComplementShapes(Selection sel)
        {
            try
            {
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var range))
                {
                    return new { ok = false, msg = "无法读取当前图形选区，请重新选择图形后再试" };
                }

                // Anchors and lists are chosen as in the H and HSL shape handlers.
                int num = range.Count;
                int rgb1 = 0, rgb2 = 0;
                Shape shape1, shape2;

                // 处理单个组合对象
                if (num == 1 && range[1].Type == MsoShapeType.msoGroup)
                {
                    // The group must hold at least three items, so at least one item gets a new
                    // saturation.
                    if (range[1].GroupItems.Count >= 3)
                    {
                        num = range[1].GroupItems.Count;
                        shape1 = range[1].GroupItems[1];
                        shape2 = range[1].GroupItems[num];
                        rgb1 = 0;
                        rgb2 = 0;

                        // 检查填充色形状
                        if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                            shape1.Fill.Visible == MsoTriState.msoTrue &&
                            (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                            shape2.Fill.Visible == MsoTriState.msoTrue)
                        {
                            rgb1 = shape1.Fill.ForeColor.RGB;
                            rgb2 = shape2.Fill.ForeColor.RGB;
                        }
                        // 检查线条形状
                        else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                                 (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                                  shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                        {
                            rgb1 = shape1.Line.ForeColor.RGB;
                            rgb2 = shape2.Line.ForeColor.RGB;
                        }

                        return await ProcessSComplementShapes(range, num, rgb1, rgb2, shape1, shape2, true);
                    }
                    else
                    {
                        InfoBox.ShowWarning("组合内需有三个以上形状");
                        return new { ok = false, msg = "组合内需有三个以上形状" };
                    }
                }
                else // 处理多个独立形状
                {
                    shape1 = range[1];
                    shape2 = range[num];
                    rgb1 = 0;
                    rgb2 = 0;

                    // 检查填充色形状
                    if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                        shape1.Fill.Visible == MsoTriState.msoTrue &&
                        (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                        shape2.Fill.Visible == MsoTriState.msoTrue)
                    {
                        rgb1 = shape1.Fill.ForeColor.RGB;
                        rgb2 = shape2.Fill.ForeColor.RGB;
                    }
                    // 检查线条形状
                    else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                             (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                              shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                    {
                        rgb1 = shape1.Line.ForeColor.RGB;
                        rgb2 = shape2.Line.ForeColor.RGB;
                    }

                    return await ProcessSComplementShapes(range, num, rgb1, rgb2, shape1, shape2, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("S补色形状处理失败: " + ex.Message, ex);
                // The S shape handler also shows errors in an InfoBox, which the H and HSL shape
                // handlers do not.
                InfoBox.ShowError("S补色形状处理失败: " + ex.Message);
                return new { ok = false, msg = "S补色形状处理失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 处理S补色形状
        /// </summary>
        private static async Task<object> ProcessSComplementShapes(ShapeRange range, int count, int rgb1, int rgb2, Shape shape1, Shape shape2, bool isGroup)
        {
            try
            {
                // 转换为RGB分量
                int r1 = rgb1 % 256, g1 = (rgb1 / 256) % 256, b1 = (rgb1 / 256 / 256) % 256;
                int r2 = rgb2 % 256, g2 = (rgb2 / 256) % 256, b2 = (rgb2 / 256 / 256) % 256;

                // 转换为HSL
                int hsl1 = ColorHelper.Rgb2Hsl(r1, g1, b1);
                int hsl2 = ColorHelper.Rgb2Hsl(r2, g2, b2);

                int h1 = hsl1 % 256, s1 = (hsl1 / 256) % 256, l1 = (hsl1 / 256 / 256) % 256;
                int h2 = hsl2 % 256, s2 = (hsl2 / 256) % 256, l2 = (hsl2 / 256 / 256) % 256;

                // Equal saturations, including the 0/0 case, return before any write.
                if (s2 - s1 == 0)
                {
                    InfoBox.ShowWarning("第一个和最后一个颜色的S值相同，无法进行S补色");
                    return new { ok = false, msg = "所选的第一个和最后一个颜色的S值相同，不能进行S补色" };
                }

                if (Math.Abs(s2 - s1) >= count - 2)
                {
                    // The step comes from integer division. Example: s1 = 0, s2 = 255, count 6
                    // gives 51 and saturations 51, 102, 153, 204.
                    int stepS = (s2 - s1) / (count - 1);
                    for (int i = 2; i < count; i++)
                    {
                        int newS = s1 + (i - 1) * stepS;
                        int rgb = ColorHelper.Hsl2Rgb(h1, newS, l1);

                        // Fill or outline is chosen for each item from the anchor tests, as in
                        // ProcessHComplementShapes.
                        if (isGroup)
                        {
                            if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                                shape1.Fill.Visible == MsoTriState.msoTrue &&
                                (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                                shape2.Fill.Visible == MsoTriState.msoTrue)
                            {
                                range[1].GroupItems[i].Fill.ForeColor.RGB = rgb;
                            }
                            else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                                     (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                                      shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                            {
                                range[1].GroupItems[i].Line.ForeColor.RGB = rgb;
                            }
                        }
                        else
                        {
                            if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                                shape1.Fill.Visible == MsoTriState.msoTrue &&
                                (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                                shape2.Fill.Visible == MsoTriState.msoTrue)
                            {
                                range[i].Fill.ForeColor.RGB = rgb;
                            }
                            else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                                     (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                                      shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                            {
                                range[i].Line.ForeColor.RGB = rgb;
                            }
                        }
                    }
                }
                else
                {
                    for (int i = 2; i < count; i++)
                    {
                        // Cycling uses the same modulo and sign rules as the text version.
                        int step = (i - 1) % (s2 - s1);
                        if (s2 - s1 < 0) step = -step;
                        if (i <= Math.Abs(s2 - s1) + 1)
                        {
                            step = i % (s2 - s1);
                            if (s2 - s1 < 0) step = -step;
                        }

                        int newS = s1 + step;
                        int rgb = ColorHelper.Hsl2Rgb(h1, newS, l1);

                        if (isGroup)
                        {
                            if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                                shape1.Fill.Visible == MsoTriState.msoTrue &&
                                (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                                shape2.Fill.Visible == MsoTriState.msoTrue)
                            {
                                range[1].GroupItems[i].Fill.ForeColor.RGB = rgb;
                            }
                            else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                                     (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                                      shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                            {
                                range[1].GroupItems[i].Line.ForeColor.RGB = rgb;
                            }
                        }
                        else
                        {
                            if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                                shape1.Fill.Visible == MsoTriState.msoTrue &&
                                (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                                shape2.Fill.Visible == MsoTriState.msoTrue)
                            {
                                range[i].Fill.ForeColor.RGB = rgb;
                            }
                            else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                                     (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                                      shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                            {
                                range[i].Line.ForeColor.RGB = rgb;
                            }
                        }
                    }
                }

                InfoBox.ShowInfo("S补色完成");
                return new { ok = true, msg = "S补色完成" };
            }
            catch (Exception ex)
            {
                LogHelper.Error("S补色形状处理失败: " + ex.Message, ex);
                InfoBox.ShowError("S补色形状处理失败: " + ex.Message);
                return new { ok = false, msg = "S补色形状处理失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 执行L亮度补色
        /// </summary>
        private static async Task<object> ExecuteLComplement(Selection sel)
        {
            try
            {
                if (PowerPointSelectionGuard.IsTextSelection(sel))
                {
                    return await ExecuteLComplementText(sel);
                }
                else if (IsShapeSelection(sel))
                {
                    return await ExecuteLComplementShapes(sel);
                }
                else
                {
                    InfoBox.ShowWarning("请选择文字或至少3个形状对象");
                    return new { ok = false, msg = "不支持的选择类型，请选择文字或至少3个形状对象" };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("L补色执行失败: " + ex.Message, ex);
                return new { ok = false, msg = "L补色失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 执行L文字补色
        /// </summary>
        private static async Task<object> ExecuteLComplementText(Selection sel)
        {
            try
            {
                var tr = sel.TextRange;
                int count = tr.Text.Count();
                int rgb1 = tr.Characters(1).Font.Color.RGB;
                int rgb2 = tr.Characters(count).Font.Color.RGB;

                // 转换为RGB分量
                int r1 = rgb1 % 256, g1 = (rgb1 / 256) % 256, b1 = (rgb1 / 256 / 256) % 256;
                int r2 = rgb2 % 256, g2 = (rgb2 / 256) % 256, b2 = (rgb2 / 256 / 256) % 256;

                // 转换为HSL
                int hsl1 = ColorHelper.Rgb2Hsl(r1, g1, b1);
                int hsl2 = ColorHelper.Rgb2Hsl(r2, g2, b2);

                int h1 = hsl1 % 256, s1 = (hsl1 / 256) % 256, l1 = (hsl1 / 256 / 256) % 256;
                int h2 = hsl2 % 256, s2 = (hsl2 / 256) % 256, l2 = (hsl2 / 256 / 256) % 256;

                // Only lightness moves; the first character's hue and saturation are reused. Equal
                // lightness is rejected before the modulo below.
                if (l2 - l1 == 0)
                {
                    InfoBox.ShowWarning("第一个和最后一个颜色的L值相同，无法进行L补色");
                    return new { ok = false, msg = "所选的第一个和最后一个颜色的L值相同，不能进行L补色" };
                }

                if (Math.Abs(l2 - l1) >= count - 2)
                {
                    // Example: l1 = 40, l2 = 200, count 5 gives 160 / 4 = 40 and lightness 80,
                    // 120, 160.
                    int stepL = (l2 - l1) / (count - 1);
                    for (int i = 2; i < count; i++)
                    {
                        int newL = l1 + (i - 1) * stepL;
                        int rgb = ColorHelper.Hsl2Rgb(h1, s1, newL);
                        tr.Characters(i).Font.Color.RGB = rgb;
                    }
                }
                else
                {
                    for (int i = 2; i < count; i++)
                    {
                        // Cycling example: l1 = 60, l2 = 63, count 9 gives lightness 62, 60, 61,
                        // 61, 62, 60, 61 for characters 2..8.
                        int step = (i - 1) % (l2 - l1);
                        if (l2 - l1 < 0) step = -step;
                        if (i <= Math.Abs(l2 - l1) + 1)
                        {
                            step = i % (l2 - l1);
                            if (l2 - l1 < 0) step = -step;
                        }

                        int newL = l1 + step;
                        int rgb = ColorHelper.Hsl2Rgb(h1, s1, newL);
                        tr.Characters(i).Font.Color.RGB = rgb;
                    }
                }

                InfoBox.ShowInfo("L补色完成");
                return new { ok = true, msg = "L补色完成" };
            }
            catch (Exception ex)
            {
                LogHelper.Error("L补色文字处理失败: " + ex.Message, ex);
                return new { ok = false, msg = "L补色文字处理失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 执行L形状补色
        /// </summary>
        private static async Task<object> ExecuteLComplementShapes(Selection sel)
        {
            try
            {
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var range))
                {
                    return new { ok = false, msg = "无法读取当前图形选区，请重新选择图形后再试" };
                }

                int num = range.Count;
                int rgb1 = 0, rgb2 = 0;
                Shape shape1, shape2;

                // 处理单个组合对象
                if (num == 1 && range[1].Type == MsoShapeType.msoGroup)
                {
                    if (range[1].GroupItems.Count >= 3)
                    {
                        num = range[1].GroupItems.Count;
                        shape1 = range[1].GroupItems[1];
                        shape2 = range[1].GroupItems[num];
                        rgb1 = 0;
                        rgb2 = 0;

                        // 检查填充色形状
                        if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                            shape1.Fill.Visible == MsoTriState.msoTrue &&
                            (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                            shape2.Fill.Visible == MsoTriState.msoTrue)
                        {
                            rgb1 = shape1.Fill.ForeColor.RGB;
                            rgb2 = shape2.Fill.ForeColor.RGB;
                        }
                        // 检查线条形状
                        else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                                 (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                                  shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                        {
                            rgb1 = shape1.Line.ForeColor.RGB;
                            rgb2 = shape2.Line.ForeColor.RGB;
                        }

                        return await ProcessLComplementShapes(range, num, rgb1, rgb2, shape1, shape2, true);
                    }
                    else
                    {
                        InfoBox.ShowWarning("组合内需有三个以上形状");
                        return new { ok = false, msg = "组合内需有三个以上形状" };
                    }
                }
                else // 处理多个独立形状
                {
                    // For separate shapes, the first and last items are the anchors with no
                    // minimum count, as in the other shape handlers.
                    shape1 = range[1];
                    shape2 = range[num];
                    rgb1 = 0;
                    rgb2 = 0;

                    // 检查填充色形状
                    if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                        shape1.Fill.Visible == MsoTriState.msoTrue &&
                        (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                        shape2.Fill.Visible == MsoTriState.msoTrue)
                    {
                        rgb1 = shape1.Fill.ForeColor.RGB;
                        rgb2 = shape2.Fill.ForeColor.RGB;
                    }
                    // 检查线条形状
                    else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                             (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                              shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                    {
                        rgb1 = shape1.Line.ForeColor.RGB;
                        rgb2 = shape2.Line.ForeColor.RGB;
                    }

                    return await ProcessLComplementShapes(range, num, rgb1, rgb2, shape1, shape2, false);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("L补色形状处理失败: " + ex.Message, ex);
                InfoBox.ShowError("L补色形状处理失败: " + ex.Message);
                return new { ok = false, msg = "L补色形状处理失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 处理L补色形状
        /// </summary>
        private static async Task<object> ProcessLComplementShapes(ShapeRange range, int count, int rgb1, int rgb2, Shape shape1, Shape shape2, bool isGroup)
        {
            try
            {
                // 转换为RGB分量
                int r1 = rgb1 % 256, g1 = (rgb1 / 256) % 256, b1 = (rgb1 / 256 / 256) % 256;
                int r2 = rgb2 % 256, g2 = (rgb2 / 256) % 256, b2 = (rgb2 / 256 / 256) % 256;

                // 转换为HSL
                int hsl1 = ColorHelper.Rgb2Hsl(r1, g1, b1);
                int hsl2 = ColorHelper.Rgb2Hsl(r2, g2, b2);

                int h1 = hsl1 % 256, s1 = (hsl1 / 256) % 256, l1 = (hsl1 / 256 / 256) % 256;
                int h2 = hsl2 % 256, s2 = (hsl2 / 256) % 256, l2 = (hsl2 / 256 / 256) % 256;

                // Equal lightness returns here before any write, including the 0/0 case.
                if (l2 - l1 == 0)
                {
                    InfoBox.ShowWarning("第一个和最后一个颜色的L值相同，无法进行L补色");
                    return new { ok = false, msg = "所选的第一个和最后一个颜色的L值相同，不能进行L补色" };
                }

                if (Math.Abs(l2 - l1) >= count - 2)
                {
                    // The lightness step comes from integer division; hue and saturation stay at
                    // the first anchor's values.
                    int stepL = (l2 - l1) / (count - 1);
                    for (int i = 2; i < count; i++)
                    {
                        int newL = l1 + (i - 1) * stepL;
                        int rgb = ColorHelper.Hsl2Rgb(h1, s1, newL);

                        if (isGroup)
                        {
                            if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                                shape1.Fill.Visible == MsoTriState.msoTrue &&
                                (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                                shape2.Fill.Visible == MsoTriState.msoTrue)
                            {
                                range[1].GroupItems[i].Fill.ForeColor.RGB = rgb;
                            }
                            else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                                     (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                                      shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                            {
                                range[1].GroupItems[i].Line.ForeColor.RGB = rgb;
                            }
                        }
                        else
                        {
                            if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                                shape1.Fill.Visible == MsoTriState.msoTrue &&
                                (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                                shape2.Fill.Visible == MsoTriState.msoTrue)
                            {
                                range[i].Fill.ForeColor.RGB = rgb;
                            }
                            else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                                     (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                                      shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                            {
                                range[i].Line.ForeColor.RGB = rgb;
                            }
                        }
                    }
                }
                else
                {
                    // Cycling offsets follow the rules of ExecuteLComplementText, so every value
                    // stays between the two anchors' lightness values.
                    for (int i = 2; i < count; i++)
                    {
                        int step = (i - 1) % (l2 - l1);
                        if (l2 - l1 < 0) step = -step;
                        if (i <= Math.Abs(l2 - l1) + 1)
                        {
                            step = i % (l2 - l1);
                            if (l2 - l1 < 0) step = -step;
                        }

                        int newL = l1 + step;
                        int rgb = ColorHelper.Hsl2Rgb(h1, s1, newL);

                        if (isGroup)
                        {
                            if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                                shape1.Fill.Visible == MsoTriState.msoTrue &&
                                (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                                shape2.Fill.Visible == MsoTriState.msoTrue)
                            {
                                range[1].GroupItems[i].Fill.ForeColor.RGB = rgb;
                            }
                            else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                                     (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                                      shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                            {
                                range[1].GroupItems[i].Line.ForeColor.RGB = rgb;
                            }
                        }
                        else
                        {
                            if ((shape1.Type == MsoShapeType.msoAutoShape || shape1.Type == MsoShapeType.msoFreeform || shape1.Type == MsoShapeType.msoPlaceholder) &&
                                shape1.Fill.Visible == MsoTriState.msoTrue &&
                                (shape2.Type == MsoShapeType.msoAutoShape || shape2.Type == MsoShapeType.msoFreeform || shape2.Type == MsoShapeType.msoPlaceholder) &&
                                shape2.Fill.Visible == MsoTriState.msoTrue)
                            {
                                range[i].Fill.ForeColor.RGB = rgb;
                            }
                            else if ((shape1.Type == MsoShapeType.msoLine && shape2.Type == MsoShapeType.msoLine) ||
                                     (shape1.Fill.Visible == MsoTriState.msoFalse && shape1.Line.Visible == MsoTriState.msoTrue &&
                                      shape2.Fill.Visible == MsoTriState.msoFalse && shape2.Line.Visible == MsoTriState.msoTrue))
                            {
                                range[i].Line.ForeColor.RGB = rgb;
                            }
                        }
                    }
                }

                InfoBox.ShowInfo("L补色完成");
                return new { ok = true, msg = "L补色完成" };
            }
            catch (Exception ex)
            {
                LogHelper.Error("L补色形状处理失败: " + ex.Message, ex);
                InfoBox.ShowError("L补色形状处理失败: " + ex.Message);
                return new { ok = false, msg = "L补色形状处理失败: " + ex.Message };
            }
        }

        /// <summary>
        /// 显示色值
        /// </summary>
        private static async Task<object> ShowColorValues(Selection sel, string subType)
        {
            try
            {
                // Only a shape range is processed. When it cannot be read, the reply asks for at
                // least one solid vector shape.
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out var range))
                {
                    return new { ok = false, msg = "选中至少1个纯色矢量形状" };
                }

                int count = range.Count;

                // Each variant reads Fill.ForeColor of every selected shape, or of every item of a
                // selected group, and writes the formatted value into that shape's text.
                switch (subType)
                {
                    case "hsl": // 显示色值 - HSL
                        return await ShowHSLColorValues(range, count);

                    case "rgb": // 显示色值 - RGB
                        return await ShowRGBColorValues(range, count);

                    case "hex": // 显示色值 - 16进制
                        return await ShowHexColorValues(range, count);

                    default:
                        return new { ok = false, msg = "未知的色值类型" };
                }
            }
            catch (Exception ex)
            {
                return new { ok = false, msg = ex.Message };
            }
        }

        /// <summary>
        /// 显示HSL色值
        /// </summary>
        private static async Task<object> ShowHSLColorValues(ShapeRange range, int count)
        {
            try
            {
                // Loop variables a and b index the selection and the group items, both 1-based as
                // the Office collections are.
                for (int a = 1; a <= count; a++)
                {
                    if (range[a].Type == MsoShapeType.msoGroup)
                    {
                        for (int b = 1; b <= range[a].GroupItems.Count; b++)
                        {
                            // ForeColor is read whatever the item's fill type is.
                            int rgb = range[a].GroupItems[b].Fill.ForeColor.RGB;
                            int r = rgb % 256;
                            int g = (rgb / 256) % 256;
                            // b1 holds the blue channel because b is already the item index.
                            int b1 = (rgb / 256 / 256) % 256;
                            int hsl = ColorHelper.Rgb2Hsl(r, g, b1);
                            int h = hsl % 256;
                            int s = (hsl / 256) % 256;
                            int l = (hsl / 256 / 256) % 256;

                            // The text is written as 'h,s,l', with each value on the 0..255 packed
                            // scale. Unlike the RGB and hex writers, DeleteText is not called
                            // first.
                            range[a].GroupItems[b].TextFrame2.TextRange.get_Characters(-1, -1).Text = $"{h},{s},{l}";
                        }
                    }
                    else
                    {
                        int rgb = range[a].Fill.ForeColor.RGB;
                        int r = rgb % 256;
                        int g = (rgb / 256) % 256;
                        int b = (rgb / 256 / 256) % 256;
                        int hsl = ColorHelper.Rgb2Hsl(r, g, b);
                        int h = hsl % 256;
                        int s = (hsl / 256) % 256;
                        int l = (hsl / 256 / 256) % 256;

                        range[a].TextFrame2.TextRange.get_Characters(-1, -1).Text = $"{h},{s},{l}";
                    }
                }
                // The colour-value writers show no InfoBox; the reply goes back to the page only.
                return new { ok = true, msg = "HSL色值显示完成" };
            }
            catch (Exception ex)
            {
                return new { ok = false, msg = ex.Message };
            }
        }

        /// <summary>
        /// 显示RGB色值
        /// </summary>
        private static async Task<object> ShowRGBColorValues(ShapeRange range, int count)
        {
            try
            {
                for (int a = 1; a <= count; a++)
                {
                    if (range[a].Type == MsoShapeType.msoGroup)
                    {
                        for (int b = 1; b <= range[a].GroupItems.Count; b++)
                        {
                            int rgb = range[a].GroupItems[b].Fill.ForeColor.RGB;
                            int r = rgb % 256;
                            int g = (rgb / 256) % 256;
                            // bb holds the blue channel because b is the item index.
                            int bb = (rgb / 256 / 256) % 256;

                            // DeleteText clears the item's text first. Red 255, green 128 and blue
                            // 0 are then written as '255,128,0'.
                            range[a].GroupItems[b].TextFrame2.DeleteText();
                            range[a].GroupItems[b].TextFrame2.TextRange.get_Characters(-1, -1).Text = $"{r},{g},{bb}";
                        }
                    }
                    else
                    {
                        int rgb = range[a].Fill.ForeColor.RGB;
                        int r = rgb % 256;
                        int g = (rgb / 256) % 256;
                        int b = (rgb / 256 / 256) % 256;

                        range[a].TextFrame2.DeleteText();
                        range[a].TextFrame2.TextRange.get_Characters(-1, -1).Text = $"{r},{g},{b}";
                    }
                }
                return new { ok = true, msg = "RGB色值显示完成" };
            }
            catch (Exception ex)
            {
                return new { ok = false, msg = ex.Message };
            }
        }

        /// <summary>
        /// 显示16进制色值
        /// </summary>
        private static async Task<object> ShowHexColorValues(ShapeRange range, int count)
        {
            try
            {
                for (int a = 1; a <= count; a++)
                {
                    if (range[a].Type == MsoShapeType.msoGroup)
                    {
                        for (int b = 1; b <= range[a].GroupItems.Count; b++)
                        {
                            int rgb = range[a].GroupItems[b].Fill.ForeColor.RGB;
                            int r = rgb % 256;
                            int g = (rgb / 256) % 256;
                            int bb = (rgb / 256 / 256) % 256;

                            // ColorTranslator.ToHtml formats an unnamed colour as '#RRGGBB' in
                            // upper-case hex. Example: Office value 33023 splits into 255, 128, 0
                            // and is written as '#FF8000'.
                            string hex = System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.FromArgb(255, r, g, bb));
                            range[a].GroupItems[b].TextFrame2.DeleteText();
                            range[a].GroupItems[b].TextFrame2.TextRange.get_Characters(-1, -1).Text = hex;
                        }
                    }
                    else
                    {
                        int rgb = range[a].Fill.ForeColor.RGB;
                        int r = rgb % 256;
                        int g = (rgb / 256) % 256;
                        int b = (rgb / 256 / 256) % 256;

                        string hex = System.Drawing.ColorTranslator.ToHtml(System.Drawing.Color.FromArgb(255, r, g, b));
                        range[a].TextFrame2.DeleteText();
                        range[a].TextFrame2.TextRange.get_Characters(-1, -1).Text = hex;
                    }
                }
                return new { ok = true, msg = "16进制色值显示完成" };
            }
            catch (Exception ex)
            {
                return new { ok = false, msg = ex.Message };
            }
        }

        /// <summary>
        /// 执行RGB完整补色(文字)
        /// </summary>
        private static async Task<object> ExecuteRGBFullComplement(TextRange tr, int count, int r1, int g1, int b1, int r2, int g2, int b2)
        {
            try
            {
                // The spread-or-cycle choice looks only at the red difference. When red is equal
                // and count is 3 or more, the cycling branch handles all three channels.
                if (Math.Abs(r2 - r1) >= count - 2)
                {
                    // Example: r 0 to 200, g 0 to 100, b 50 to 50, count 5 gives steps 50, 25 and
                    // 0, so characters 2..4 get (50,25,50), (100,50,50) and (150,75,50).
                    int stepR = (r2 - r1) / (count - 1);
                    int stepG = (g2 - g1) / (count - 1);
                    int stepB = (b2 - b1) / (count - 1);

                    for (int i = 2; i < count; i++)
                    {
                        int newR = r1 + (i - 1) * stepR;
                        int newG = g1 + (i - 1) * stepG;
                        int newB = b1 + (i - 1) * stepB;
                        // The channels are recombined as r + g*256 + b*65536, the reverse of the
                        // caller's split.
                        tr.Characters(i).Font.Color.RGB = newR + newG * 256 + newB * 256 * 256;
                    }
                }
                else
                {
                    for (int i = 2; i < count; i++)
                    {
                        // Cycling uses the per-channel modulo and sign rules of
                        // ExecuteHSLComplementText, with a zero offset for channels whose ends are
                        // equal.
                        int stepR = r2 == r1 ? 0 : (i - 1) % (r2 - r1);
                        int stepG = g2 == g1 ? 0 : (i - 1) % (g2 - g1);
                        int stepB = b2 == b1 ? 0 : (i - 1) % (b2 - b1);

                        if (r2 - r1 < 0) stepR = -stepR;
                        if (i <= Math.Abs(r2 - r1) + 1)
                        {
                            stepR = i % (r2 - r1);
                            if (r2 - r1 < 0) stepR = -stepR;
                        }

                        if (g2 - g1 < 0) stepG = -stepG;
                        if (i <= Math.Abs(g2 - g1) + 1)
                        {
                            stepG = i % (g2 - g1);
                            if (g2 - g1 < 0) stepG = -stepG;
                        }

                        if (b2 - b1 < 0) stepB = -stepB;
                        if (i <= Math.Abs(b2 - b1) + 1)
                        {
                            stepB = i % (b2 - b1);
                            if (b2 - b1 < 0) stepB = -stepB;
                        }

                        int newR = r1 + stepR;
                        int newG = g1 + stepG;
                        int newB = b1 + stepB;
                        tr.Characters(i).Font.Color.RGB = newR + newG * 256 + newB * 256 * 256;
                    }
                }

                // The RGB helpers show no InfoBox on success or on failure.
                return new { ok = true, msg = "RGB补色完成" };
            }
            catch (Exception ex)
            {
                return new { ok = false, msg = ex.Message };
            }
        }

        /// <summary>
        /// 执行R补色(文字)
        /// </summary>
        private static async Task<object> ExecuteRComplement(TextRange tr, int count, int r1, int g1, int b1, int r2)
        {
            try
            {
                // Only red moves; green and blue stay at the first character's values. Equal reds
                // are rejected before the modulo below.
                if (r2 - r1 == 0)
                {
                    return new { ok = false, msg = "所选的第一个和最后一个颜色的R值相同，不能进行R补色" };
                }

                if (Math.Abs(r2 - r1) >= count - 2)
                {
                    // Example: r1 = 10, r2 = 250, count 4 gives 240 / 3 = 80 and reds 90 and 170.
                    int stepR = (r2 - r1) / (count - 1);
                    for (int i = 2; i < count; i++)
                    {
                        int newR = r1 + (i - 1) * stepR;
                        tr.Characters(i).Font.Color.RGB = newR + g1 * 256 + b1 * 256 * 256;
                    }
                }
                else
                {
                    for (int i = 2; i < count; i++)
                    {
                        // Cycling example: r1 = 5, r2 = 7, count 6 gives offsets 0, 1, 1, 0 for
                        // characters 2..5, so reds 5, 6, 6, 5.
                        int step = (i - 1) % (r2 - r1);
                        if (r2 - r1 < 0) step = -step;
                        if (i <= Math.Abs(r2 - r1) + 1)
                        {
                            step = i % (r2 - r1);
                            if (r2 - r1 < 0) step = -step;
                        }

                        int newR = r1 + step;
                        tr.Characters(i).Font.Color.RGB = newR + g1 * 256 + b1 * 256 * 256;
                    }
                }

                return new { ok = true, msg = "R补色完成" };
            }
            catch (Exception ex)
            {
                return new { ok = false, msg = ex.Message };
            }
        }

        /// <summary>
        /// 执行G补色(文字)
        /// </summary>
        private static async Task<object> ExecuteGComplement(TextRange tr, int count, int r1, int g1, int b1, int g2)
        {
            try
            {
                // Only green moves; red and blue are held at the first character's values. Equal
                // greens return before the modulo below.
                if (g2 - g1 == 0)
                {
                    return new { ok = false, msg = "所选的第一个和最后一个颜色的G值相同，不能进行G补色" };
                }

                if (Math.Abs(g2 - g1) >= count - 2)
                {
                    // The green step is the difference divided by count - 1, truncated. Example:
                    // 100 to 0 over count 5 gives -25 and greens 75, 50, 25.
                    int stepG = (g2 - g1) / (count - 1);
                    for (int i = 2; i < count; i++)
                    {
                        int newG = g1 + (i - 1) * stepG;
                        tr.Characters(i).Font.Color.RGB = r1 + newG * 256 + b1 * 256 * 256;
                    }
                }
                else
                {
                    for (int i = 2; i < count; i++)
                    {
                        int step = (i - 1) % (g2 - g1);
                        if (g2 - g1 < 0) step = -step;
                        if (i <= Math.Abs(g2 - g1) + 1)
                        {
                            step = i % (g2 - g1);
                            if (g2 - g1 < 0) step = -step;
                        }

                        int newG = g1 + step;
                        tr.Characters(i).Font.Color.RGB = r1 + newG * 256 + b1 * 256 * 256;
                    }
                }

                return new { ok = true, msg = "G补色完成" };
            }
            catch (Exception ex)
            {
                return new { ok = false, msg = ex.Message };
            }
        }

        /// <summary>
        /// 执行B补色(文字)
        /// </summary>
        private static async Task<object> ExecuteBComplement(TextRange tr, int count, int r1, int g1, int b1, int b2)
        {
            try
            {
                // Equal blues return here, before the modulo in the cycling branch could divide by
                // zero.
                if (b2 - b1 == 0)
                {
                    return new { ok = false, msg = "所选的第一个和最后一个颜色的B值相同，不能进行B补色" };
                }

                // Only blue moves, with red and green held at the first character's values.
                // Example: count 5 and blues 0 to 30 give 7, 14, 21, since 30 / 4 truncates to 7.
                if (Math.Abs(b2 - b1) >= count - 2)
                {
                    int stepB = (b2 - b1) / (count - 1);
                    for (int i = 2; i < count; i++)
                    {
                        int newB = b1 + (i - 1) * stepB;
                        tr.Characters(i).Font.Color.RGB = r1 + g1 * 256 + newB * 256 * 256;
                    }
                }
                else
                {
                    for (int i = 2; i < count; i++)
                    {
                        int step = (i - 1) % (b2 - b1);
                        if (b2 - b1 < 0) step = -step;
                        if (i <= Math.Abs(b2 - b1) + 1)
                        {
                            step = i % (b2 - b1);
                            if (b2 - b1 < 0) step = -step;
                        }

                        int newB = b1 + step;
                        tr.Characters(i).Font.Color.RGB = r1 + g1 * 256 + newB * 256 * 256;
                    }
                }

                return new { ok = true, msg = "B补色完成" };
            }
            catch (Exception ex)
            {
                return new { ok = false, msg = ex.Message };
            }
        }

        /// <summary>
        /// 执行RGB完整补色(形状)
        /// </summary>
        private static async Task<object> ExecuteRGBFullComplementForShapes(ShapeRange range, int count, int r1, int g1, int b1, int r2, int g2, int b2, bool isGroup)
        {
            try
            {
                // The arithmetic is the same as in ExecuteRGBFullComplement, with the threshold on
                // red alone. The results go to the fill colour of items 2..count-1 of the
                // selection or of the group.
                if (Math.Abs(r2 - r1) >= count - 2)
                {
                    int stepR = (r2 - r1) / (count - 1);
                    int stepG = (g2 - g1) / (count - 1);
                    int stepB = (b2 - b1) / (count - 1);

                    for (int i = 2; i < count; i++)
                    {
                        int newR = r1 + (i - 1) * stepR;
                        int newG = g1 + (i - 1) * stepG;
                        int newB = b1 + (i - 1) * stepB;
                        int rgb = newR + newG * 256 + newB * 256 * 256;

                        // isGroup selects GroupItems of the single selected group, matching the
                        // list the caller took the anchors from.
                        if (isGroup) range[1].GroupItems[i].Fill.ForeColor.RGB = rgb;
                        else range[i].Fill.ForeColor.RGB = rgb;
                    }
                }
                else
                {
                    for (int i = 2; i < count; i++)
                    {
                        int stepR = r2 == r1 ? 0 : (i - 1) % (r2 - r1);
                        int stepG = g2 == g1 ? 0 : (i - 1) % (g2 - g1);
                        int stepB = b2 == b1 ? 0 : (i - 1) % (b2 - b1);

                        if (r2 - r1 < 0) stepR = -stepR;
                        if (i <= Math.Abs(r2 - r1) + 1)
                        {
                            stepR = i % (r2 - r1);
                            if (r2 - r1 < 0) stepR = -stepR;
                        }

                        if (g2 - g1 < 0) stepG = -stepG;
                        if (i <= Math.Abs(g2 - g1) + 1)
                        {
                            stepG = i % (g2 - g1);
                            if (g2 - g1 < 0) stepG = -stepG;
                        }

                        if (b2 - b1 < 0) stepB = -stepB;
                        if (i <= Math.Abs(b2 - b1) + 1)
                        {
                            stepB = i % (b2 - b1);
                            if (b2 - b1 < 0) stepB = -stepB;
                        }

                        int newR = r1 + stepR;
                        int newG = g1 + stepG;
                        int newB = b1 + stepB;
                        int rgb = newR + newG * 256 + newB * 256 * 256;

                        if (isGroup) range[1].GroupItems[i].Fill.ForeColor.RGB = rgb;
                        else range[i].Fill.ForeColor.RGB = rgb;
                    }
                }

                return new { ok = true, msg = "RGB补色完成" };
            }
            catch (Exception ex)
            {
                return new { ok = false, msg = ex.Message };
            }
        }

        /// <summary>
        /// 执行R补色(形状)
        /// </summary>
        private static async Task<object> ExecuteRComplementForShapes(ShapeRange range, int count, int r1, int g1, int b1, int r2, bool isGroup)
        {
            try
            {
                // Equal reds return before any write, which also keeps the modulo below away from
                // zero.
                if (r2 - r1 == 0)
                {
                    return new { ok = false, msg = "所选的第一个和最后一个颜色的R值相同，不能进行R补色" };
                }

                if (Math.Abs(r2 - r1) >= count - 2)
                {
                    int stepR = (r2 - r1) / (count - 1);
                    for (int i = 2; i < count; i++)
                    {
                        int newR = r1 + (i - 1) * stepR;
                        int rgb = newR + g1 * 256 + b1 * 256 * 256;

                        if (isGroup) range[1].GroupItems[i].Fill.ForeColor.RGB = rgb;
                        else range[i].Fill.ForeColor.RGB = rgb;
                    }
                }
                else
                {
                    for (int i = 2; i < count; i++)
                    {
                        int step = (i - 1) % (r2 - r1);
                        if (r2 - r1 < 0) step = -step;
                        if (i <= Math.Abs(r2 - r1) + 1)
                        {
                            step = i % (r2 - r1);
                            if (r2 - r1 < 0) step = -step;
                        }

                        int newR = r1 + step;
                        int rgb = newR + g1 * 256 + b1 * 256 * 256;

                        if (isGroup) range[1].GroupItems[i].Fill.ForeColor.RGB = rgb;
                        else range[i].Fill.ForeColor.RGB = rgb;
                    }
                }

                return new { ok = true, msg = "R补色完成" };
            }
            catch (Exception ex)
            {
                return new { ok = false, msg = ex.Message };
            }
        }

        /// <summary>
        /// 执行G补色(形状)
        /// </summary>
        private static async Task<object> ExecuteGComplementForShapes(ShapeRange range, int count, int r1, int g1, int b1, int g2, bool isGroup)
        {
            try
            {
                // Equal greens return before any write, which also keeps the modulo below away
                // from zero.
                if (g2 - g1 == 0)
                {
                    return new { ok = false, msg = "所选的第一个和最后一个颜色的G值相同，不能进行G补色" };
                }

                if (Math.Abs(g2 - g1) >= count - 2)
                {
                    int stepG = (g2 - g1) / (count - 1);
                    for (int i = 2; i < count; i++)
                    {
                        int newG = g1 + (i - 1) * stepG;
                        // Only green changes; red and blue come from the first anchor, and the
                        // value goes to each middle item's fill colour.
                        int rgb = r1 + newG * 256 + b1 * 256 * 256;

                        if (isGroup) range[1].GroupItems[i].Fill.ForeColor.RGB = rgb;
                        else range[i].Fill.ForeColor.RGB = rgb;
                    }
                }
                else
                {
                    for (int i = 2; i < count; i++)
                    {
                        int step = (i - 1) % (g2 - g1);
                        if (g2 - g1 < 0) step = -step;
                        if (i <= Math.Abs(g2 - g1) + 1)
                        {
                            step = i % (g2 - g1);
                            if (g2 - g1 < 0) step = -step;
                        }

                        int newG = g1 + step;
                        int rgb = r1 + newG * 256 + b1 * 256 * 256;

                        if (isGroup) range[1].GroupItems[i].Fill.ForeColor.RGB = rgb;
                        else range[i].Fill.ForeColor.RGB = rgb;
                    }
                }

                return new { ok = true, msg = "G补色完成" };
            }
            catch (Exception ex)
            {
                return new { ok = false, msg = ex.Message };
            }
        }

        /// <summary>
        /// 执行B补色(形状)
        /// </summary>
        private static async Task<object> ExecuteBComplementForShapes(ShapeRange range, int count, int r1, int g1, int b1, int b2, bool isGroup)
        {
            try
            {
                // Equal blues return before any write, which also keeps the modulo below away from
                // zero.
                if (b2 - b1 == 0)
                {
                    return new { ok = false, msg = "所选的第一个和最后一个颜色的B值相同，不能进行B补色" };
                }

                if (Math.Abs(b2 - b1) >= count - 2)
                {
                    int stepB = (b2 - b1) / (count - 1);
                    for (int i = 2; i < count; i++)
                    {
                        int newB = b1 + (i - 1) * stepB;
                        int rgb = r1 + g1 * 256 + newB * 256 * 256;

                        if (isGroup) range[1].GroupItems[i].Fill.ForeColor.RGB = rgb;
                        else range[i].Fill.ForeColor.RGB = rgb;
                    }
                }
                else
                {
                    for (int i = 2; i < count; i++)
                    {
                        int step = (i - 1) % (b2 - b1);
                        if (b2 - b1 < 0) step = -step;
                        if (i <= Math.Abs(b2 - b1) + 1)
                        {
                            step = i % (b2 - b1);
                            if (b2 - b1 < 0) step = -step;
                        }

                        int newB = b1 + step;
                        int rgb = r1 + g1 * 256 + newB * 256 * 256;

                        if (isGroup) range[1].GroupItems[i].Fill.ForeColor.RGB = rgb;
                        else range[i].Fill.ForeColor.RGB = rgb;
                    }
                }

                return new { ok = true, msg = "B补色完成" };
            }
            catch (Exception ex)
            {
                return new { ok = false, msg = ex.Message };
            }
        }

        /// <summary>
        /// 保存配色配置
        /// </summary>
        private static void SaveMatchColorsConfig(JObject payload)
        {
            try
            {
                // Five option keys are read from the payload with fixed fallbacks that match
                // GetDefaultMatchColorsSettings, so a missing key stores its default.
                var config = new
                {
                    deleteType = payload["deleteType"]?.ToString() ?? "shape",
                    hslType = payload["hslType"]?.ToString() ?? "hsl",
                    rgbType = payload["rgbType"]?.ToString() ?? "rgb",
                    randomType = payload["randomType"]?.ToString() ?? "solid",
                    colorValueType = payload["colorValueType"]?.ToString() ?? "hsl"
                };

                var json = JsonConvert.SerializeObject(config);
                // The JSON string is kept in the application Settings and persisted by Save().
                // HandleLoadMatchColorsConfig reads the same property back.
                Settings.Default.MatchColorsConfig = json;
                Settings.Default.Save();
                LogHelper.Info("保存配置成功: " + json);
            }
            catch (Exception ex)
            {
                // A failure here is only logged, and ExecuteColorMatch goes on with the colour
                // operation.
                LogHelper.Error("保存配置失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns { ok, settings, message } for the page, with ok true on every path. An empty
        /// value, JSON that cannot be parsed, or any other exception each fall back to
        /// GetDefaultMatchColorsSettings, and the payload is only logged.
        /// </summary>
        private static async Task<JToken> HandleLoadMatchColorsConfig(JToken payload, WebViewUserControl form)
        {
            try
            {
                LogHelper.Info("=== LoadConfig 开始处理 ===");
                LogHelper.Info("收到的payload: " + payload?.ToString());

                // 直接从Settings读取配置
                var configJson = Settings.Default.MatchColorsConfig ?? "";
                object settings;

                if (!string.IsNullOrEmpty(configJson))
                {
                    try
                    {
                        // Without a target type, JsonConvert.DeserializeObject returns a JSON
                        // token tree, which is then embedded in the reply.
                        settings = JsonConvert.DeserializeObject(configJson);
                        LogHelper.Info("成功加载已保存的配置");
                    }
                    catch (Exception jsonEx)
                    {
                        LogHelper.Error("JSON配置解析失败: " + jsonEx.Message, jsonEx);
                        settings = GetDefaultMatchColorsSettings();
                    }
                }
                else
                {
                    LogHelper.Info("没有找到保存的配置，使用默认配置");
                    settings = GetDefaultMatchColorsSettings();
                }

                var result = new { ok = true, settings = settings, message = "配置加载成功" };
                return JToken.FromObject(result);
            }
            catch (Exception ex)
            {
                LogHelper.Error("加载配置失败: " + ex.Message, ex);
                // 返回默认配置
                var defaultSettings = GetDefaultMatchColorsSettings();
                return JToken.FromObject(new { ok = true, settings = defaultSettings, message = "配置加载失败，使用默认配置" });
            }
        }

        /// <summary>
        /// These defaults are returned when no saved configuration can be used, and they match the
        /// ?? fallbacks in SaveMatchColorsConfig.
        /// </summary>
        private static object GetDefaultMatchColorsSettings()
        {
            return new
            {
                deleteType = "shape",
                hslType = "hsl",
                rgbType = "rgb",
                randomType = "solid",
                colorValueType = "hsl"
            };
        }

        /// <summary>
        /// Callers test IsTextSelection first, so this decides only for non-text selections. A null
        /// selection or a non-shapes type gives false; otherwise the result is whether a ShapeRange
        /// can be read.
        /// </summary>
        private static bool IsShapeSelection(Selection selection)
        {
            if (selection == null || selection.Type != PpSelectionType.ppSelectionShapes)
            {
                return false;
            }

            return PowerPointSelectionGuard.TryGetShapeRange(selection, out _);
        }
    }
}
