/*
 * Builds a web-view panel from a local HTML page and answers the page's action requests. Three
 * actions take text or shapes from the current PowerPoint selection and put them into the notes
 * page, onto the slide master or into a slide placeholder. Two actions read and write a JSON
 * settings file, and one opens a help window. The three PowerPoint actions run on the STA thread
 * through PptStaHandler and return a success flag with a message. Exceptions are logged and
 * answered with a success-false object, except for help requests, which always answer null.
 */
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Miravik.PowerPoint.Common;

namespace Miravik.PowerPoint.Component
{
    using Office = Microsoft.Office.Core;
    using PowerPoint = Microsoft.Office.Interop.PowerPoint;

    public class ContentPaste
    {
        /// <summary>
        /// Creates the control and registers one async handler that dispatches on the action
        /// string; payload is the page's JSON, and id is not read here.
        /// </summary>
        public static UserControl ShowContentPaste()
        {
            // The page is loaded from PPTHtml/ContentPaste.html under MiravikInfo.CurrentPath, the
            // same base folder that holds the Settings file.
            string path = Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "ContentPaste.html");
            var user = new WebViewUserControl(path);

            // Each branch returns a JToken built from an anonymous object or a result tuple, or
            // returns null for help requests.
            user.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    switch (action)
                    {
                        case "PasteToNotes":
                            // The paste methods touch COM objects, so they run inside
                            // InvokeOnSTAAsync. Their bodies contain no await, so GetResult only
                            // unwraps an already finished task there. The tuple's element names
                            // are not kept at runtime, so Json.NET writes the result as Item1 and
                            // Item2.
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => PasteToNotes().GetAwaiter().GetResult()));
                        case "PasteToMaster":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => PasteToMaster().GetAwaiter().GetResult()));
                        case "PasteToPlaceholder":
                            return JToken.FromObject(await PptStaHandler.Instance.InvokeOnSTAAsync(() => PasteToPlaceholder().GetAwaiter().GetResult()));
                        case "LoadContentPasteSettings":
                            try
                            {
                                // LoadContentPasteSettings catches its own errors and falls back
                                // to defaults, so this branch normally replies success true with
                                // either the parsed file or {"featureType":"original"}.
                                var contentPasteSettings = LoadContentPasteSettings();
                                return JToken.FromObject(new
                                {
                                    success = true,
                                    settings = contentPasteSettings
                                });
                            }
                            catch (Exception loadEx)
                            {
                                LogHelper.Error("加载内容粘贴设置失败: " + loadEx.Message, loadEx);
                                return JToken.FromObject(new
                                {
                                    success = false,
                                    message = loadEx.Message
                                });
                            }
                        case "SaveContentPasteSettings":
                            try
                            {
                                // `payload as JObject` gives null for a payload that is not a JSON
                                // object. SaveContentPasteSettings then fails on ToString, logs
                                // and rethrows, and this catch turns that into success false with
                                // the exception message.
                                SaveContentPasteSettings(payload as JObject);
                                return JToken.FromObject(new
                                {
                                    success = true,
                                    message = "设置已保存"
                                });
                            }
                            catch (Exception saveEx)
                            {
                                LogHelper.Error("保存内容粘贴设置失败: " + saveEx.Message, saveEx);
                                return JToken.FromObject(new
                                {
                                    success = false,
                                    message = saveEx.Message
                                });
                            }
                        case "ShowHelp":
                            try
                            {
                                LogHelper.Info("收到ShowHelp请求");
                                // Each field falls back to an empty string when the payload, the
                                // key or its value is missing or null, so HelpManager always
                                // receives three non-null strings.
                                var helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                                var helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                                var helpContent = payload?["helpContent"]?.Value<string>() ?? "";
                                LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");

                                // The inner try keeps a failure inside HelpManager from reaching
                                // the outer catch. Both paths still answer null, so the page gets
                                // no success flag for help requests.
                                try
                                {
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
                            catch (Exception helpEx)
                            {
                                LogHelper.Error("处理帮助请求失败: " + helpEx.Message, helpEx);
                                return null;
                            }
                        default:
                            // Unknown actions are logged together with their payload and answered
                            // with a failure object instead of throwing.
                            LogHelper.WriteLog($"未知操作请求: {action},{payload?.ToString()}");
                            return JToken.FromObject(new { success = false, message = "未知操作请求" });
                    }
                }
                catch (Exception ex)
                {
                    // Catches anything the branches did not handle themselves, for example an
                    // exception raised by InvokeOnSTAAsync, and replies with its message.
                    LogHelper.WriteLog("处理内容粘贴操作时发生错误: " + ex.Message);
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });
            return user;
        }

        /// <summary>
        /// Copies the selected shapes to the clipboard and pastes them onto the master of the slide
        /// shown in the active window. Only a shape selection is accepted; any other selection type
        /// shows a prompt and returns false. The clipboard still holds the copied shapes
        /// afterwards. A COM error, such as there being no active window, is logged, shown and
        /// returned as a failure.
        /// </summary>
        private static async Task<(bool success, string message)> PasteToMaster()
        {
            try
            {
                var app = PptHandler.Instance.pptApp;
                if (app == null)
                    return (false, "无法获取PowerPoint应用程序");
                // Reading ActiveWindow throws when PowerPoint has no open window, and the catch
                // below turns that into the failure result.
                PowerPoint.Selection pps = app.ActiveWindow.Selection;
                if (pps.Type == PowerPoint.PpSelectionType.ppSelectionShapes)
                {
                    PowerPoint.Slide pptSlide = (PowerPoint.Slide)app.ActiveWindow.View.Slide;
                    // When the shape range cannot be read, the method returns this message without
                    // showing an InfoBox.
                    if (!PowerPointSelectionGuard.TryGetShapeRange(pps, out var shapeRange))
                    {
                        return (false, "无法读取当前图形选区，请重新选择图形后再试");
                    }
                    shapeRange.Copy();
                    // The shapes are pasted into the master's Shapes collection, not onto the
                    // slide itself.
                    pptSlide.Master.Shapes.Paste();
                    InfoBox.ShowInfo("已成功复制到母版");


                    return (true, "已成功复制到母版");
                }
                else
                {
                    InfoBox.ShowInfo("请选中形状");
                    return (false, "请选中形状");
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("粘贴至母版失败: " + ex.Message);
                InfoBox.ShowInfo("操作失败: " + ex.Message);
                return (false, "操作失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Gathers text from the selection and writes it into the second placeholder of the current
        /// slide's notes page, replacing the text already there. Shape selections and text
        /// selections are read as described below. Any other selection type returns a failure
        /// without showing a prompt.
        /// </summary>
        private static async Task<(bool success, string message)> PasteToNotes()
        {
            try
            {
                var app = PptHandler.Instance.pptApp;
                if (app == null)
                    return (false, "无法获取PowerPoint应用程序");
                PowerPoint.Selection pps = app.ActiveWindow.Selection;
                string text = "";

                if (pps.Type == PowerPoint.PpSelectionType.ppSelectionShapes)
                {
                    if (!PowerPointSelectionGuard.TryGetShapeRange(pps, out var shapeRange))
                    {
                        return (false, "无法读取当前图形选区，请重新选择图形后再试");
                    }

                    // With one selected shape that is a group, the non-empty text of each direct
                    // group item is joined with a newline after each item; a single ungrouped
                    // shape gives its own text with no trailing newline. With several shapes, each
                    // non-empty text gets a trailing newline, so shapes "A" and "B" give
                    // "A\r\nB\r\n". Groups among several shapes are not expanded.
                    if (shapeRange.Count == 1)
                    {
                        if (shapeRange[1].Type == Office.MsoShapeType.msoGroup)
                        {
                            // Office collections are 1-based, so the loops run from 1 to Count
                            // inclusive.
                            for (int j = 1; j <= shapeRange[1].GroupItems.Count; j++)
                            {

                                // The && checks short-circuit from left to right, so TextFrame is
                                // read only when HasTextFrame is true, and TextRange only when
                                // HasText is true.
                                if (shapeRange[1].GroupItems[j].HasTextFrame == Office.MsoTriState.msoTrue && shapeRange[1].GroupItems[j].TextFrame.HasText == Office.MsoTriState.msoTrue && shapeRange[1].GroupItems[j].TextFrame.TextRange.Text != "")
                                {
                                    text += shapeRange[1].GroupItems[j].TextFrame.TextRange.Text + Environment.NewLine;
                                }
                            }
                        }
                        else if (shapeRange[1].HasTextFrame == Office.MsoTriState.msoTrue && shapeRange[1].TextFrame.HasText == Office.MsoTriState.msoTrue && shapeRange[1].TextFrame.TextRange.Text != "")
                        {
                            text += shapeRange[1].TextFrame.TextRange.Text;
                        }

                    }
                    else
                    {
                        for (int i = 1; i <= shapeRange.Count; i++)
                        {
                            if (shapeRange[i].HasTextFrame == Office.MsoTriState.msoTrue && shapeRange[i].TextFrame.HasText == Office.MsoTriState.msoTrue && shapeRange[i].TextFrame.TextRange.Text != "")
                            {
                                text += shapeRange[i].TextFrame.TextRange.Text + Environment.NewLine;
                            }
                        }
                    }
                }
                else if (pps.Type == PowerPoint.PpSelectionType.ppSelectionText)
                {
                    // For a text selection, only the selected characters are taken, not the whole
                    // text of the shape.
                    text = pps.TextRange.Text;
                }
                else
                {
                    return (false, "请选中文字或带文字的形状");
                }

                // Covers shapes that held no text and an empty text selection alike. This case
                // shows a prompt, unlike the wrong-selection-type branch above.
                if (string.IsNullOrEmpty(text))
                {
                    InfoBox.ShowInfo("所选形状无文本");
                    return (false, "所选形状无文本");
                }

                ((PowerPoint.Slide)app.ActiveWindow.View.Slide).NotesPage.Shapes.Placeholders[2].TextFrame.TextRange.Text = text;
                InfoBox.ShowInfo("已成功粘贴到备注");

                return (true, "已成功粘贴到备注");
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("粘贴至备注失败: " + ex.Message);
                InfoBox.ShowInfo("操作失败: " + ex.Message);
                return (false, "操作失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds text from the selection with the same rules as PasteToNotes, then replaces the
        /// text of the first placeholder found on the current slide. Which placeholder that is
        /// depends on the order of the slide's Shapes collection, so whichever placeholder comes
        /// first, a title for example, receives the text.
        /// </summary>
        private static async Task<(bool success, string message)> PasteToPlaceholder()
        {
            try
            {
                var app = PptHandler.Instance.pptApp;
                if (app == null)
                    return (false, "无法获取PowerPoint应用程序");
                PowerPoint.Selection pps = app.ActiveWindow.Selection;
                string text = "";

                if (pps.Type == PowerPoint.PpSelectionType.ppSelectionShapes)
                {
                    if (!PowerPointSelectionGuard.TryGetShapeRange(pps, out var shapeRange))
                    {
                        return (false, "无法读取当前图形选区，请重新选择图形后再试");
                    }

                    if (shapeRange.Count == 1)
                    {
                        if (shapeRange[1].Type == Office.MsoShapeType.msoGroup)
                        {
                            for (int j = 1; j <= shapeRange[1].GroupItems.Count; j++)
                            {

                                if (shapeRange[1].GroupItems[j].HasTextFrame == Office.MsoTriState.msoTrue && shapeRange[1].GroupItems[j].TextFrame.HasText == Office.MsoTriState.msoTrue && shapeRange[1].GroupItems[j].TextFrame.TextRange.Text != "")
                                {
                                    text += shapeRange[1].GroupItems[j].TextFrame.TextRange.Text + Environment.NewLine;
                                }
                            }
                        }
                        else if (shapeRange[1].HasTextFrame == Office.MsoTriState.msoTrue && shapeRange[1].TextFrame.HasText == Office.MsoTriState.msoTrue && shapeRange[1].TextFrame.TextRange.Text != "")
                        {
                            text += shapeRange[1].TextFrame.TextRange.Text;
                        }

                    }
                    else
                    {
                        for (int i = 1; i <= shapeRange.Count; i++)
                        {
                            if (shapeRange[i].HasTextFrame == Office.MsoTriState.msoTrue && shapeRange[i].TextFrame.HasText == Office.MsoTriState.msoTrue && shapeRange[i].TextFrame.TextRange.Text != "")
                            {
                                text += shapeRange[i].TextFrame.TextRange.Text + Environment.NewLine;
                            }
                        }
                    }
                }
                else if (pps.Type == PowerPoint.PpSelectionType.ppSelectionText)
                {
                    text = pps.TextRange.Text;
                }
                else
                {
                    return (false, "请选中文字或带文字的形状");
                }

                if (string.IsNullOrEmpty(text))
                {
                    InfoBox.ShowInfo("所选形状无文本");
                    return (false, "所选形状无文本");
                }

                // 查找当前幻灯片中的占位符
                PowerPoint.Slide currentSlide = (PowerPoint.Slide)app.ActiveWindow.View.Slide;
                // Stays false when the slide has no placeholder. The loop stops at the first
                // match, so at most one shape is changed.
                bool foundPlaceholder = false;

                foreach (PowerPoint.Shape shape in currentSlide.Shapes)
                {
                    // 在 PowerPoint 中，Placeholder 的 Type 值为 14 (msoPlaceholder)
                    if (shape.Type == Office.MsoShapeType.msoPlaceholder)
                    {
                        shape.TextFrame.TextRange.Text = text;
                        foundPlaceholder = true;
                        break;
                    }
                }

                // Reached only after text was found in the selection. In this case the slide is
                // left unchanged and a prompt is shown.
                if (!foundPlaceholder)
                {
                    InfoBox.ShowInfo("当前幻灯片没有找到占位符");
                    return (false, "当前幻灯片没有找到占位符");
                }

                InfoBox.ShowInfo("已成功粘贴到占位符");
                return (true, "已成功粘贴到占位符");
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("粘贴至占位符失败: " + ex.Message);
                InfoBox.ShowInfo("操作失败: " + ex.Message);
                return (false, "操作失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads Settings/ContentPasteSettings.json under MiravikInfo.CurrentPath as UTF-8 and
        /// parses it as a JSON object. A missing file, an unreadable file or content that is not a
        /// JSON object each yield the default {"featureType":"original"}. Every path assigns an
        /// object, so callers always get a non-null result.
        /// </summary>
        private static JObject LoadContentPasteSettings()
        {
            JObject settings = null;
            try
            {
                string path = Path.Combine(MiravikInfo.CurrentPath, "Settings", "ContentPasteSettings.json");
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                    settings = JObject.Parse(json);
                }
                else
                {
                    settings = new JObject
                    {
                        ["featureType"] = "original"
                    };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("加载内容粘贴设置失败: " + ex.Message, ex);
                settings = new JObject
                {
                    ["featureType"] = "original"
                };
            }

            return settings;
        }

        /// <summary>
        /// Writes the given object, indented, to the same file that LoadContentPasteSettings reads,
        /// creating the Settings folder first when it is absent and overwriting any existing file.
        /// The object is stored exactly as sent, with no check of its keys, so the next load
        /// returns it unchanged.
        /// </summary>
        private static void SaveContentPasteSettings(JObject settings)
        {
            try
            {
                string settingsDir = Path.Combine(MiravikInfo.CurrentPath, "Settings");

                if (!Directory.Exists(settingsDir))
                {
                    Directory.CreateDirectory(settingsDir);
                }

                string path = Path.Combine(settingsDir, "ContentPasteSettings.json");
                string json = settings.ToString(Formatting.Indented);

                File.WriteAllText(path, json, System.Text.Encoding.UTF8);
                LogHelper.Info("内容粘贴设置已保存");
            }
            catch (Exception ex)
            {
                LogHelper.Error("保存内容粘贴设置失败: " + ex.Message, ex);
                // A bare throw keeps the original stack trace. The SaveContentPasteSettings branch
                // of the handler relies on this exception to answer success false.
                throw;
            }
        }
    }
}
