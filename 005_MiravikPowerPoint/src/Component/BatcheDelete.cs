using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Miravik.Common;
using Miravik.Mix;
using Miravik.Mix.Controls;
using Miravik.PowerPoint.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace Miravik.PowerPoint.Component
{
    /// <summary>
    /// Only static members and no fields, so nothing carries over between operations; each entry
    /// point reads the selection again from the running PowerPoint application.
    /// </summary>
    public class BatcheDelete
    {
        /// <summary>供外部（如快捷菜单）直接执行，不弹 InfoBox，返回结果说明。</summary>
        public static string RemoveHyperlinksNoUi()
        {
            try
            {
                // The null-conditional chain gives null when there is no application or no active
                // window, so both cases reach the prompt below instead of throwing.
                Selection sel = PptHandler.Instance.pptApp?.ActiveWindow?.Selection;
                if (sel == null || sel.Type == PpSelectionType.ppSelectionNone)
                    return "请先选中要删除超链接的页面或图形。";
                // RemoveHyperlinksCore returns no count, so success is reported whenever it
                // finishes without throwing, even when the selection held no hyperlinks; shape,
                // slide and text selections are handled there, and other types throw into the
                // catch below.
                RemoveHyperlinksCore(sel);
                return "已成功删除超链接。";
            }
            catch (Exception ex)
            {
                // Each NoUi method wraps its whole body in a catch of this form, so an error from
                // the work is logged and handed back as the returned message rather than as an
                // exception.
                LogHelper.Error("无 UI 删除超链接失败", ex);
                return "删除超链接失败：" + ex.Message;
            }
        }

        public static string RemoveCommentsNoUi()
        {
            try
            {
                Selection sel = PptHandler.Instance.pptApp?.ActiveWindow?.Selection;
                // Comments are removed per slide, so only a slide selection is accepted; a shape
                // or text selection gets the prompt instead of working on the slide that holds it.
                if (sel == null || sel.Type != PpSelectionType.ppSelectionSlides)
                    return "请先选中要删除批注的幻灯片页面。";
                int n = RemoveCommentsCore(sel.SlideRange);
                // The count is the number of comment objects deleted; zero picks the not-found
                // message rather than an error.
                return n > 0 ? $"已成功删除 {n} 条批注。" : "未发现可删除的批注。";
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 删除批注失败", ex);
                return "删除批注失败：" + ex.Message;
            }
        }

        public static string DeleteTextContentNoUi()
        {
            try
            {
                Selection sel = PptHandler.Instance.pptApp?.ActiveWindow?.Selection;
                // A text selection passes this check, but DeleteTextContentCore throws for that
                // type, so the caller then receives the failure message from the catch.
                if (sel == null || sel.Type == PpSelectionType.ppSelectionNone)
                    return "请先选中文本框或包含文本框的幻灯片。";
                // The count is one per text frame cleared, including frames that were already
                // empty, so a nonzero count does not prove that visible text was removed.
                int n = DeleteTextContentCore(sel);
                return n > 0 ? $"已删除 {n} 处文本内容。" : "未发现可删除的文本内容。";
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 删除文本内容失败", ex);
                return "删除文本内容失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Builds the web view for the batch delete page at PPTHtml/DeleteBatches.html under
        /// MiravikInfo.CurrentPath and registers a single handler that answers every request by its
        /// action name; the returned control is what the host places on screen.
        /// </summary>
        public static System.Windows.Forms.UserControl ShowDeleteBatches()
        {
            WebViewUserControl webViewUC = new WebViewUserControl(Path.Combine(MiravikInfo.CurrentPath, "PPTHtml", "DeleteBatches.html"));
            // The async handler gets the action name, a JSON payload and an id, and every branch
            // answers with a JToken or null; the outer catch turns any exception a branch did not
            // handle into a success=false object.
            webViewUC.RegisterHandler(async (action, payload, id) =>
            {
                try
                {
                    switch (action)
                    {
                        case "LoadDeleteBatchesSettings":
                            try
                            {
                                // LoadDeleteBatchesSettings already falls back to defaults on its
                                // own errors, so the page normally receives success=true carrying
                                // either the stored settings or the default object.
                                var settings = LoadDeleteBatchesSettings();
                                return JToken.FromObject(new { success = true, settings });
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"加载批量删除设置失败: {ex.Message}", ex);
                                return JToken.FromObject(new { success = false, message = ex.Message });
                            }

                        case "SaveDeleteBatchesSettings":
                            try
                            {
                                // SaveDeleteBatchesSettings logs and rethrows, so a failed write
                                // lands in this catch and goes back to the page as success=false
                                // with the exception message.
                                SaveDeleteBatchesSettings(payload);
                                return JToken.FromObject(new { success = true, message = "设置已保存" });
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"保存批量删除设置失败: {ex.Message}", ex);
                                return JToken.FromObject(new { success = false, message = ex.Message });
                            }

                        case "ShowHelp":
                            try
                            {
                                LogHelper.Info("收到ShowHelp请求");
                                // A null payload or an absent key becomes an empty string here, so
                                // the log line and the help call below never receive null for
                                // these three values.
                                string helpKey = payload?["helpKey"]?.Value<string>() ?? "";
                                string helpTitle = payload?["helpTitle"]?.Value<string>() ?? "";
                                string helpContent = payload?["helpContent"]?.Value<string>() ?? "";

                                LogHelper.Info($"帮助参数: helpKey={helpKey}, helpTitle={helpTitle}, helpContent={helpContent}");

                                // 调用统一帮助接口
                                try
                                {
                                    LogHelper.Info("开始执行HelpManager.ShowCtrlHelp");
                                    // Errors from showing help are caught at this level so they
                                    // only reach the log; the request is still treated as handled.
                                    Miravik.Mix.HelpManager.ShowCtrlHelp(helpKey, helpTitle, helpContent);
                                    LogHelper.Info("HelpManager.ShowCtrlHelp执行完成");
                                }
                                catch (Exception helpEx)
                                {
                                    LogHelper.Error($"执行帮助失败: {helpEx.Message}", helpEx);
                                }

                                LogHelper.Info("ShowHelp请求处理完成，返回null");
                                // The page gets null as the reply to ShowHelp in both the success
                                // and the failure path, so the reply does not tell it whether help
                                // was displayed.
                                return null;
                            }
                            catch (Exception ex)
                            {
                                LogHelper.Error($"处理帮助请求失败: {ex.Message}", ex);
                                return null;
                            }

                        case "ExecuteDelete":
                            // Only this action is passed through
                            // PptStaHandler.Instance.InvokeOnSTAAsync. The leaf action methods
                            // contain no await, so every await in the chain meets a completed task
                            // and ExecuteDelete finishes synchronously inside the delegate;
                            // GetResult only unwraps that finished task. Newtonsoft serializes the
                            // value tuple through its public fields, so the reply carries Item1
                            // and Item2, because tuple element names do not exist at runtime.
                            var result = await PptStaHandler.Instance.InvokeOnSTAAsync(() => ExecuteDelete(payload).GetAwaiter().GetResult());
                            return JToken.FromObject(result);
                        default:
                            // Unknown action names are logged together with the payload text and
                            // answered with success=false, so the page always gets a reply object
                            // for them.
                            LogHelper.WriteLog($"未知操作请求: {action},{payload?.ToString()}");
                            return JToken.FromObject(new { success = false, message = "未知操作请求" });
                    }
                }
                catch (Exception ex)
                {
                    // Reached for anything not handled inside a branch, for example a failure
                    // raised by the STA invocation itself or by serializing the result.
                    LogHelper.WriteLog("处理删除操作时发生错误: " + ex.Message);
                    return JToken.FromObject(new { success = false, message = ex.Message });
                }
            });
            return webViewUC;
        }

        public static string RemoveTextMarginNoUi()
        {
            try
            {
                Selection sel = PptHandler.Instance.pptApp?.ActiveWindow?.Selection;
                // As with the other NoUi checks, only the empty selection is rejected here; a text
                // selection continues and makes the Core method throw, which the catch reports as
                // a failure.
                if (sel == null || sel.Type == PpSelectionType.ppSelectionNone)
                    return "请选中文本框或包含文本框的幻灯片。";
                // The count is one per shape whose four margins were set to zero through either
                // TextFrame2 or TextFrame; shapes without a text frame add nothing.
                int n = RemoveTextMarginCore(sel);
                return n > 0 ? $"已处理 {n} 个文本框（边距已置零）。" : "未发现可处理的文本框。";
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 移除文本边距失败", ex);
                return "移除文本边距失败：" + ex.Message;
            }
        }

        public static string RemoveTableTextNoUi()
        {
            try
            {
                Selection sel = PptHandler.Instance.pptApp?.ActiveWindow?.Selection;
                if (sel == null || sel.Type == PpSelectionType.ppSelectionNone)
                    return "请选中表格或包含表格的幻灯片。";
                // Every cell of a matched table is counted, including cells that were already
                // empty, so a selected table of 3 rows and 4 columns reports 12.
                int n = RemoveTableTextCore(sel);
                return n > 0 ? $"已清空 {n} 个单元格的文本。" : "未发现可处理的表格文本。";
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 删除表格文本失败", ex);
                return "删除表格文本失败：" + ex.Message;
            }
        }

        public static string RemoveImagesNoUi()
        {
            try
            {
                Selection sel = PptHandler.Instance.pptApp?.ActiveWindow?.Selection;
                if (sel == null || sel.Type == PpSelectionType.ppSelectionNone)
                    return "请选中图片或包含图片的幻灯片。";
                // Only shapes of type msoPicture are counted and deleted; every other shape in the
                // selection stays in place.
                int n = RemoveImagesCore(sel);
                return n > 0 ? $"已删除 {n} 张图片。" : "未发现可删除的图片。";
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 删除图片失败", ex);
                return "删除图片失败：" + ex.Message;
            }
        }

        public static string RemoveAudioNoUi()
        {
            try
            {
                Selection sel = PptHandler.Instance.pptApp?.ActiveWindow?.Selection;
                if (sel == null || sel.Type == PpSelectionType.ppSelectionNone)
                    return "请先选中音频图标或包含音频的幻灯片。";
                // Audio means media shapes whose media type is sound; video shapes share the
                // msoMedia type and are left alone.
                int n = RemoveAudioCore(sel);
                return n > 0 ? $"已删除 {n} 个音频文件。" : "未发现可删除的音频。";
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 删除音频失败", ex);
                return "删除音频失败：" + ex.Message;
            }
        }

        public static string RemoveVideoNoUi()
        {
            try
            {
                Selection sel = PptHandler.Instance.pptApp?.ActiveWindow?.Selection;
                if (sel == null || sel.Type == PpSelectionType.ppSelectionNone)
                    return "请选中视频或包含视频的幻灯片。";
                // Mirrors the audio removal but matches media whose type is movie, so audio shapes
                // are kept.
                int n = RemoveVideoCore(sel);
                return n > 0 ? $"已删除 {n} 个视频文件。" : "未发现可删除的视频。";
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 删除视频失败", ex);
                return "删除视频失败：" + ex.Message;
            }
        }

        public static string RemoveChartsNoUi()
        {
            try
            {
                Selection sel = PptHandler.Instance.pptApp?.ActiveWindow?.Selection;
                if (sel == null || sel.Type == PpSelectionType.ppSelectionNone)
                    return "请选中图表或包含图表的幻灯片。";
                // Only shapes of type msoChart are deleted; a group is tested as a group, so
                // charts held inside groups are not reached.
                int n = RemoveChartsCore(sel);
                return n > 0 ? $"已删除 {n} 个图表。" : "未发现可删除的图表。";
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 删除图表失败", ex);
                return "删除图表失败：" + ex.Message;
            }
        }

        public static string RemoveTablesNoUi()
        {
            try
            {
                Selection sel = PptHandler.Instance.pptApp?.ActiveWindow?.Selection;
                if (sel == null || sel.Type == PpSelectionType.ppSelectionNone)
                    return "请选中表格或包含表格的幻灯片。";
                // Whole table shapes are deleted here, unlike the table text action, which only
                // empties the cells.
                int n = RemoveTablesCore(sel);
                return n > 0 ? $"已删除 {n} 个表格。" : "未发现可删除的表格。";
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 删除表格失败", ex);
                return "删除表格失败：" + ex.Message;
            }
        }

        public static string RemovePlaceholdersNoUi()
        {
            try
            {
                Selection sel = PptHandler.Instance.pptApp?.ActiveWindow?.Selection;
                if (sel == null || sel.Type == PpSelectionType.ppSelectionNone)
                    return "请选中幻灯片或对象后再删除占位符。";
                // With a shape selection the placeholders of the whole slide holding it are
                // removed, not only the selected shapes.
                int n = RemovePlaceholdersCore(sel);
                return n > 0 ? $"已成功删除 {n} 个占位符。" : "未找到可删除的占位符。";
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 删除占位符失败", ex);
                return "删除占位符失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Deletes, on every slide of the active presentation, the shapes whose centre lies within
        /// tolerance points of the one selected shape's centre, then deletes the selected shape
        /// itself. The default of 10 equals the value the web path passes.
        /// </summary>
        public static string RemoveSamePositionShapesNoUi(float tolerance = 10f)
        {
            try
            {
                // The application is kept in a local because the presentation's slide collection
                // is read from it further down.
                Application app = PptHandler.Instance.pptApp;
                Selection sel = app?.ActiveWindow?.Selection;
                if (sel == null || sel.Type != PpSelectionType.ppSelectionShapes)
                    return "请选中 1 个形状后再执行。";
                // The guard must read the range and the range must hold exactly one shape; two or
                // more selected shapes are rejected here rather than taking the first.
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out ShapeRange selRange) || selRange.Count != 1)
                    return "请仅选中 1 个形状后再执行。";
                // The search covers every slide of the presentation, not only slides that are
                // selected.
                Slides slides = app.ActivePresentation.Slides;
                // ShapeRange indexes start at 1, so this takes the single selected shape as the
                // anchor.
                Shape anchorShape = selRange[1];
                int n = RemoveSamePositionShapesCore(slides, anchorShape, tolerance);
                // When the anchor's slide is known, that slide is skipped and the anchor is
                // deleted separately, so the count covers only shapes removed from other slides.
                return n > 0 ? $"已删除 {n} 个与所选图形相同位置的图形。" : "未找到需要删除的同位置形状。";
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 删除同位置形状失败", ex);
                return "删除同位置形状失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Hides the fill of each shape yielded by EnumerateShapes with groups flattened into their
        /// items, counting only shapes whose fill was visible before.
        /// </summary>
        public static string RemoveShapeFillNoUi()
        {
            try
            {
                Selection sel = PptHandler.Instance.pptApp?.ActiveWindow?.Selection;
                if (sel == null || sel.Type == PpSelectionType.ppSelectionNone)
                    return "请先选择要操作的形状或幻灯片。";
                int n = 0;
                // EnumerateShapes is an iterator, so COM reads happen as the loop advances; an
                // error while fetching the next shape escapes the per-shape catch and reaches the
                // outer one.
                foreach (Shape shape in EnumerateShapes(sel, true))
                {
                    // A shape whose fill cannot be read or set is passed over without being
                    // counted, and the loop goes on with the next shape.
                    try
                    {
                        // Any value other than msoTrue, msoFalse included, leaves the shape
                        // untouched and out of the count.
                        if (shape.Fill.Visible == MsoTriState.msoTrue)
                        {
                            shape.Fill.Visible = MsoTriState.msoFalse;
                            n++;
                        }
                    }
                    catch
                    {
                    }
                }
                return n > 0 ? $"已移除 {n} 个形状的填充。" : "未发现可移除填充的形状。";
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 移除填充失败", ex);
                return "移除填充失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Same flow as the fill removal but applied to the outline; this path hides the line and
        /// leaves its weight as it was.
        /// </summary>
        public static string RemoveShapeBorderNoUi()
        {
            try
            {
                Selection sel = PptHandler.Instance.pptApp?.ActiveWindow?.Selection;
                if (sel == null || sel.Type == PpSelectionType.ppSelectionNone)
                    return "请先选择要操作的形状或幻灯片。";
                int n = 0;
                foreach (Shape shape in EnumerateShapes(sel, true))
                {
                    try
                    {
                        if (shape.Line.Visible == MsoTriState.msoTrue)
                        {
                            shape.Line.Visible = MsoTriState.msoFalse;
                            n++;
                        }
                    }
                    catch
                    {
                    }
                }
                return n > 0 ? $"已移除 {n} 个形状的边框。" : "未发现可移除边框的形状。";
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 移除边框失败", ex);
                return "移除边框失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Same flow as the fill removal, applied to shadow visibility, with group items flattened
        /// in the same way.
        /// </summary>
        public static string RemoveShapeShadowNoUi()
        {
            try
            {
                Selection sel = PptHandler.Instance.pptApp?.ActiveWindow?.Selection;
                if (sel == null || sel.Type == PpSelectionType.ppSelectionNone)
                    return "请先选择要操作的形状或幻灯片。";
                int n = 0;
                foreach (Shape shape in EnumerateShapes(sel, true))
                {
                    try
                    {
                        if (shape.Shadow.Visible == MsoTriState.msoTrue)
                        {
                            shape.Shadow.Visible = MsoTriState.msoFalse;
                            n++;
                        }
                    }
                    catch
                    {
                    }
                }
                return n > 0 ? $"已移除 {n} 个形状的阴影。" : "未发现可移除阴影的形状。";
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 移除阴影失败", ex);
                return "移除阴影失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Ungroups each group in the selection and counts the groups for which Ungroup did not
        /// throw.
        /// </summary>
        public static string UngroupShapesNoUi()
        {
            try
            {
                Selection sel = PptHandler.Instance.pptApp?.ActiveWindow?.Selection;
                if (sel == null || sel.Type == PpSelectionType.ppSelectionNone)
                    return "请先选择要操作的形状或幻灯片。";
                int n = 0;
                // Flattening is off here because a flattened enumeration yields group items in
                // place of the groups themselves, and only the group can be ungrouped.
                foreach (Shape shape in EnumerateShapes(sel, false))
                {
                    try
                    {
                        if (shape.Type == MsoShapeType.msoGroup)
                        {
                            // The iterator keeps reading the slide's Shapes by index after this
                            // call, and a group whose Ungroup throws is skipped by the empty catch
                            // without being counted.
                            shape.Ungroup();
                            n++;
                        }
                    }
                    catch
                    {
                    }
                }
                return n > 0 ? $"已取消组合 {n} 个组合形状。" : "未发现可取消组合的形状。";
            }
            catch (Exception ex)
            {
                LogHelper.Error("无 UI 取消组合失败", ex);
                return "取消组合失败：" + ex.Message;
            }
        }

        /// <summary>
        /// 加载删除批次设置
        /// </summary>
        private static JObject LoadDeleteBatchesSettings()
        {
            try
            {
                // The file sits at Settings/DeleteBatchesSettings.json under
                // MiravikInfo.CurrentPath, the same path SaveDeleteBatchesSettings writes to, so a
                // save is read back by the next load.
                string settingsPath = Path.Combine(MiravikInfo.CurrentPath, "Settings", "DeleteBatchesSettings.json");
                if (File.Exists(settingsPath))
                {
                    // Read as UTF-8 to match the encoding used when the file is written.
                    string json = File.ReadAllText(settingsPath, System.Text.Encoding.UTF8);
                    // JObject.Parse throws for malformed text or for JSON that is not an object,
                    // such as an array; that lands in the catch below and yields the defaults.
                    return JObject.Parse(json);
                }
                else
                {
                    // 返回默认设置
                    return new JObject
                    {
                        ["deleteType"] = "",
                        ["shapeAction"] = "",
                        ["textAction"] = "",
                        ["mediaAction"] = "",
                        ["linkAction"] = "removeHyperlinks"
                    };
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"加载批量删除设置失败: {ex.Message}", ex);
                // Same defaults as for a missing file: empty values for the four category fields
                // and removeHyperlinks for linkAction. The caller therefore always gets a JObject
                // and never an exception from this method.
                return new JObject
                {
                    ["deleteType"] = "",
                    ["shapeAction"] = "",
                    ["textAction"] = "",
                    ["mediaAction"] = "",
                    ["linkAction"] = "removeHyperlinks"
                };
            }
        }

        /// <summary>
        /// 保存删除批次设置
        /// </summary>
        private static void SaveDeleteBatchesSettings(JObject settings)
        {
            try
            {
                // The folder is created on demand so the first save also works before the Settings
                // directory exists.
                string settingsDir = Path.Combine(MiravikInfo.CurrentPath, "Settings");
                if (!Directory.Exists(settingsDir))
                {
                    Directory.CreateDirectory(settingsDir);
                }

                string settingsPath = Path.Combine(settingsDir, "DeleteBatchesSettings.json");
                // The whole object is written indented and replaces any earlier file; the payload
                // is stored as it arrives, without checking which keys it holds.
                string settingsJson = settings.ToString(Formatting.Indented);
                File.WriteAllText(settingsPath, settingsJson, System.Text.Encoding.UTF8);

                LogHelper.Info("批量删除设置已保存");
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存批量删除设置失败: {ex.Message}", ex);
                // Rethrown after logging so the web handler can report the failure to the page as
                // success=false.
                throw;
            }
        }

        /// <summary>
        /// 执行删除操作
        /// </summary>
        private static async Task<(bool success, string message)> ExecuteDelete(JObject payload)
        {
            try
            {
                // Every rejection and failure path in this method both shows an InfoBox and
                // returns the same text, so the user sees the message while the page receives it
                // in the tuple.
                if (PptHandler.Instance.pptApp == null)
                {
                    InfoBox.ShowInfo("无法获取PowerPoint应用程序");
                    return (false, "无法获取PowerPoint应用程序");
                }

                // A null payload throws on this indexer and ends in the catch below; a key that is
                // absent gives null and is rejected by the check that follows.
                string deleteType = payload["deleteType"]?.ToString();
                string action = payload["action"]?.ToString();

                // Both values must be non-empty; nothing further down fills in a default category
                // or action.
                if (string.IsNullOrEmpty(deleteType) || string.IsNullOrEmpty(action))
                {
                    InfoBox.ShowInfo("缺少必要的删除参数");
                    return (false, "缺少必要的删除参数");
                }

                // deleteType chooses the category dispatcher and action is handed on unchanged;
                // each dispatcher rejects action names it does not know with its own message.
                switch (deleteType)
                {
                    case "shape":
                        return await ExecuteShapeDelete(action);
                    case "text":
                        return await ExecuteTextDelete(action);
                    case "media":
                        return await ExecuteMediaDelete(action);
                    case "link":
                        return await ExecuteLinkDelete(action);
                    default:
                        InfoBox.ShowInfo("不支持的删除类型");
                        return (false, "不支持的删除类型");
                }
            }
            catch (Exception ex)
            {
                // The exception text is logged, shown and returned, all three with the same
                // prefix.
                LogHelper.WriteLog("执行删除操作失败: " + ex.Message);
                InfoBox.ShowInfo("操作失败: " + ex.Message);
                return (false, "操作失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 执行形状删除操作
        /// </summary>
        private static async Task<(bool success, string message)> ExecuteShapeDelete(string action)
        {
            try
            {
                // The selection is read once here; DeleteAllShapes works with it as passed, while
                // the fill, border, shadow and ungroup methods ignore it and read the selection
                // again.
                Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;

                switch (action)
                {
                    case "deleteAll":
                        return await DeleteAllShapes(sel);

                    case "removeFill":
                        return await RemoveShapeFill(sel);

                    case "removeBorder":
                        return await RemoveShapeBorder(sel);

                    case "removeShadow":
                        return await RemoveShapeShadow(sel);

                    case "ungroup":
                        return await UngroupShapes(sel);

                    default:
                        InfoBox.ShowInfo("不支持的形状删除操作");
                        return (false, "不支持的形状删除操作");
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("执行形状删除失败: " + ex.Message);
                InfoBox.ShowInfo("形状删除失败: " + ex.Message);
                return (false, "形状删除失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 执行文本删除操作
        /// </summary>
        private static async Task<(bool success, string message)> ExecuteTextDelete(string action)
        {
            try
            {
                // The action names come from the page. removeFormat is routed to RemoveTableText,
                // which empties table cells, and removeSamePosition deletes whole shapes rather
                // than text.
                Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;

                switch (action)
                {
                    case "deleteContent":
                        return await DeleteTextContent(sel);

                    case "removeMargin":
                        return await RemoveTextMargin(sel);

                    case "removeFormat":
                        return await RemoveTableText(sel);

                    case "removePlaceholder":
                        return await RemovePlaceholders(sel);

                    case "removeSamePosition":
                        return await RemoveSamePositionShapes(sel);

                    default:
                        InfoBox.ShowInfo("不支持的文本删除操作");
                        return (false, "不支持的文本删除操作");
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("执行文本删除失败: " + ex.Message);
                InfoBox.ShowInfo("文本删除失败: " + ex.Message);
                return (false, "文本删除失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 执行媒体删除操作
        /// </summary>
        private static async Task<(bool success, string message)> ExecuteMediaDelete(string action)
        {
            try
            {
                // Every media action goes through a Core method that the NoUi entry points also
                // use, so both paths match and count shapes in the same way.
                Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;

                switch (action)
                {
                    case "removeImages":
                        return await RemoveImages(sel);

                    case "removeAudio":
                        return await RemoveAudio(sel);

                    case "removeVideo":
                        return await RemoveVideo(sel);

                    case "removeCharts":
                        return await RemoveCharts(sel);

                    case "removeTables":
                        return await RemoveTables(sel);

                    default:
                        InfoBox.ShowInfo("不支持的媒体删除操作");
                        return (false, "不支持的媒体删除操作");
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("执行媒体删除失败: " + ex.Message);
                InfoBox.ShowInfo("媒体删除失败: " + ex.Message);
                return (false, "媒体删除失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 删除图片
        /// </summary>
        private static async Task<(bool success, string message)> RemoveImages(Selection sel)
        {
            try
            {
                // Exceptions from the Core method, including the InvalidOperationException raised
                // for unsupported selection types, are shown and returned as failure; a count of
                // zero is still reported as success.
                int deletedCount = RemoveImagesCore(sel);
                InfoBox.ShowInfo(deletedCount <= 0 ? "未发现可删除的图片" : $"已删除 {deletedCount} 张图片");
                return (true, deletedCount <= 0 ? "未发现可删除的图片" : $"已删除 {deletedCount} 张图片");
            }
            catch (Exception ex)
            {
                InfoBox.ShowInfo("删除图片失败: " + ex.Message);
                return (false, "删除图片失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes the pictures among the selected shapes or on the selected slides and returns how
        /// many were removed; a null selection gives 0 and any other selection type throws.
        /// </summary>
        private static int RemoveImagesCore(Selection sel)
        {
            int deletedCount = 0;
            if (sel == null)
            {
                return 0;
            }

            if (sel.Type == PpSelectionType.ppSelectionShapes)
            {
                // Selected shapes are found by name on the slide of the active view, one fresh
                // lookup per name, so an earlier deletion cannot shift which shape a later name
                // refers to.
                Slide slide = (Slide)PptHandler.Instance.pptApp.ActiveWindow.View.Slide;
                foreach (string name in PowerPointSelectionGuard.GetSelectedShapeNames(sel))
                {
                    Shape shape = slide.Shapes[name];
                    if (shape.Type == MsoShapeType.msoPicture)
                    {
                        shape.Delete();
                        deletedCount++;
                    }
                }

                return deletedCount;
            }

            if (sel.Type == PpSelectionType.ppSelectionSlides)
            {
                foreach (Slide slide in sel.SlideRange)
                {
                    // Indexes run from the last shape down, so deleting shape j leaves indexes 1
                    // to j-1 pointing at shapes not yet tested; with three shapes, deleting the
                    // third keeps shapes 1 and 2 where they were.
                    for (int j = slide.Shapes.Count; j >= 1; j--)
                    {
                        if (slide.Shapes[j].Type == MsoShapeType.msoPicture)
                        {
                            slide.Shapes[j].Delete();
                            deletedCount++;
                        }
                    }
                }

                return deletedCount;
            }

            // Other selection types, text among them, throw here; the callers turn the exception
            // into a failure message.
            throw new InvalidOperationException("不支持的选区类型：" + sel.Type);
        }

        /// <summary>
        /// 删除音频
        /// </summary>
        private static async Task<(bool success, string message)> RemoveAudio(Selection sel)
        {
            try
            {
                int deletedCount = RemoveAudioCore(sel);
                InfoBox.ShowInfo(deletedCount <= 0 ? "未发现可删除的音频" : $"已删除 {deletedCount} 个音频文件");
                return (true, deletedCount <= 0 ? "未发现可删除的音频" : $"已删除 {deletedCount} 个音频文件");
            }
            catch (Exception ex)
            {
                InfoBox.ShowInfo("删除音频失败: " + ex.Message);
                return (false, "删除音频失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Same structure as the picture removal with the slide branch tested first; a null
        /// selection gives 0 and unsupported selection types throw.
        /// </summary>
        private static int RemoveAudioCore(Selection sel)
        {
            int deletedCount = 0;
            if (sel == null)
            {
                return 0;
            }

            if (sel.Type == PpSelectionType.ppSelectionSlides)
            {
                foreach (Slide slide in sel.SlideRange)
                {
                    for (int j = slide.Shapes.Count; j >= 1; j--)
                    {
                        Shape shape = slide.Shapes[j];
                        // The type is tested first and && short-circuits, so MediaType is read
                        // only for shapes that are media.
                        if (shape.Type == MsoShapeType.msoMedia && shape.MediaType == PpMediaType.ppMediaTypeSound)
                        {
                            shape.Delete();
                            deletedCount++;
                        }
                    }
                }

                return deletedCount;
            }

            if (sel.Type == PpSelectionType.ppSelectionShapes)
            {
                Slide slide = (Slide)PptHandler.Instance.pptApp.ActiveWindow.View.Slide;
                foreach (string name in PowerPointSelectionGuard.GetSelectedShapeNames(sel))
                {
                    Shape shape = slide.Shapes[name];
                    if (shape.Type == MsoShapeType.msoMedia && shape.MediaType == PpMediaType.ppMediaTypeSound)
                    {
                        shape.Delete();
                        deletedCount++;
                    }
                }

                return deletedCount;
            }

            throw new InvalidOperationException("不支持的选区类型：" + sel.Type);
        }

        /// <summary>
        /// 删除视频
        /// </summary>
        private static async Task<(bool success, string message)> RemoveVideo(Selection sel)
        {
            try
            {
                int deletedCount = RemoveVideoCore(sel);
                InfoBox.ShowInfo(deletedCount <= 0 ? "未发现可删除的视频" : $"已删除 {deletedCount} 个视频文件");
                return (true, deletedCount <= 0 ? "未发现可删除的视频" : $"已删除 {deletedCount} 个视频文件");
            }
            catch (Exception ex)
            {
                InfoBox.ShowInfo("删除视频失败: " + ex.Message);
                return (false, "删除视频失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Counterpart of the audio removal that deletes movie media; audio shapes and all
        /// non-media shapes stay.
        /// </summary>
        private static int RemoveVideoCore(Selection sel)
        {
            int deletedCount = 0;
            if (sel == null)
            {
                return 0;
            }

            if (sel.Type == PpSelectionType.ppSelectionSlides)
            {
                foreach (Slide slide in sel.SlideRange)
                {
                    for (int j = slide.Shapes.Count; j >= 1; j--)
                    {
                        Shape shape = slide.Shapes[j];
                        if (shape.Type == MsoShapeType.msoMedia && shape.MediaType == PpMediaType.ppMediaTypeMovie)
                        {
                            shape.Delete();
                            deletedCount++;
                        }
                    }
                }

                return deletedCount;
            }

            if (sel.Type == PpSelectionType.ppSelectionShapes)
            {
                Slide slide = (Slide)PptHandler.Instance.pptApp.ActiveWindow.View.Slide;
                foreach (string name in PowerPointSelectionGuard.GetSelectedShapeNames(sel))
                {
                    Shape shape = slide.Shapes[name];
                    if (shape.Type == MsoShapeType.msoMedia && shape.MediaType == PpMediaType.ppMediaTypeMovie)
                    {
                        shape.Delete();
                        deletedCount++;
                    }
                }

                return deletedCount;
            }

            throw new InvalidOperationException("不支持的选区类型：" + sel.Type);
        }

        /// <summary>
        /// 删除图表
        /// </summary>
        private static async Task<(bool success, string message)> RemoveCharts(Selection sel)
        {
            try
            {
                int deletedCount = RemoveChartsCore(sel);
                InfoBox.ShowInfo(deletedCount <= 0 ? "未发现可删除的图表" : $"已删除 {deletedCount} 个图表");
                return (true, deletedCount <= 0 ? "未发现可删除的图表" : $"已删除 {deletedCount} 个图表");
            }
            catch (Exception ex)
            {
                InfoBox.ShowInfo("删除图表失败: " + ex.Message);
                return (false, "删除图表失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes chart shapes from the selected shapes or from every selected slide and returns
        /// the number removed.
        /// </summary>
        private static int RemoveChartsCore(Selection sel)
        {
            int deletedCount = 0;
            if (sel == null)
            {
                return 0;
            }

            if (sel.Type == PpSelectionType.ppSelectionSlides)
            {
                foreach (Slide slide in sel.SlideRange)
                {
                    for (int j = slide.Shapes.Count; j >= 1; j--)
                    {
                        Shape shape = slide.Shapes[j];
                        if (shape.Type == MsoShapeType.msoChart)
                        {
                            shape.Delete();
                            deletedCount++;
                        }
                    }
                }

                return deletedCount;
            }

            if (sel.Type == PpSelectionType.ppSelectionShapes)
            {
                Slide slide = (Slide)PptHandler.Instance.pptApp.ActiveWindow.View.Slide;
                foreach (string name in PowerPointSelectionGuard.GetSelectedShapeNames(sel))
                {
                    Shape shape = slide.Shapes[name];
                    if (shape.Type == MsoShapeType.msoChart)
                    {
                        shape.Delete();
                        deletedCount++;
                    }
                }

                return deletedCount;
            }

            throw new InvalidOperationException("不支持的选区类型：" + sel.Type);
        }

        /// <summary>
        /// 删除表格
        /// </summary>
        private static async Task<(bool success, string message)> RemoveTables(Selection sel)
        {
            try
            {
                int deletedCount = RemoveTablesCore(sel);
                InfoBox.ShowInfo(deletedCount <= 0 ? "未发现可删除的表格" : $"已删除 {deletedCount} 个表格");
                return (true, deletedCount <= 0 ? "未发现可删除的表格" : $"已删除 {deletedCount} 个表格");
            }
            catch (Exception ex)
            {
                InfoBox.ShowInfo("删除表格失败: " + ex.Message);
                return (false, "删除表格失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes table shapes and returns their number. In the shape branch it walks the
        /// ShapeRange returned by the guard rather than looking shapes up by name, and gives 0 when
        /// the guard cannot read the range.
        /// </summary>
        private static int RemoveTablesCore(Selection sel)
        {
            int deletedCount = 0;
            if (sel == null)
            {
                return 0;
            }

            if (sel.Type == PpSelectionType.ppSelectionSlides)
            {
                foreach (Slide slide in sel.SlideRange)
                {
                    for (int j = slide.Shapes.Count; j >= 1; j--)
                    {
                        Shape shape = slide.Shapes[j];
                        if (shape.Type == MsoShapeType.msoTable)
                        {
                            shape.Delete();
                            deletedCount++;
                        }
                    }
                }

                return deletedCount;
            }

            if (sel.Type == PpSelectionType.ppSelectionShapes)
            {
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out ShapeRange shapes))
                {
                    return deletedCount;
                }

                foreach (Shape shape in shapes)
                {
                    if (shape.Type == MsoShapeType.msoTable)
                    {
                        shape.Delete();
                        deletedCount++;
                    }
                }

                return deletedCount;
            }

            throw new InvalidOperationException("不支持的选区类型：" + sel.Type);
        }

        // 执行链接删除操作
        private static async Task<(bool success, string message)> ExecuteLinkDelete(string action)
        {
            try
            {
                // Hyperlink removal accepts shape, slide and text selections, while comment
                // removal needs a slide selection; both receive the selection read here.
                Selection sel = PptHandler.Instance.pptApp.ActiveWindow.Selection;

                switch (action)
                {
                    case "removeHyperlinks":
                        return await RemoveHyperlinks(sel);
                    case "removeComments":
                        return await RemoveComments(sel);
                    default:
                        InfoBox.ShowInfo("不支持的链接删除操作");
                        return (false, "不支持的链接删除操作");
                }
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("执行链接删除失败: " + ex.Message);
                InfoBox.ShowInfo("链接删除失败: " + ex.Message);
                return (false, "链接删除失败: " + ex.Message);
            }
        }

        // 删除超链接
        private static async Task<(bool success, string message)> RemoveHyperlinks(Selection sel)
        {
            try
            {
                // A shape selection whose range cannot be read ends here with a failure tuple and
                // no InfoBox, before the type check below runs.
                if (sel.Type == PpSelectionType.ppSelectionShapes && !PowerPointSelectionGuard.TryGetShapeRange(sel, out _))
                {
                    return (false, "无法获取选中的形状范围");
                }

                // Only shape, slide and text selections pass; anything else is prompted here and
                // never reaches the throw at the end of RemoveHyperlinksCore.
                if (sel.Type != PpSelectionType.ppSelectionShapes && sel.Type != PpSelectionType.ppSelectionSlides &&
                    sel.Type != PpSelectionType.ppSelectionText)
                {
                    InfoBox.ShowInfo("请先选中要删除超链接的页面或图形");
                    return (false, "请先选中要删除超链接的页面或图形");
                }

                RemoveHyperlinksCore(sel);
                InfoBox.ShowInfo("已成功删除超链接");
                return (true, "已成功删除超链接");
            }
            catch (Exception ex)
            {
                InfoBox.ShowInfo("删除超链接失败: " + ex.Message);
                return (false, "删除超链接失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Removes hyperlinks by selection type: for shapes, the click and mouse-over actions of
        /// each shape and of its whole text; for slides, every entry of each slide's Hyperlinks
        /// collection; for text, the actions of the selected text range. It returns no count.
        /// </summary>
        private static void RemoveHyperlinksCore(Selection sel)
        {
            if (sel.Type == PpSelectionType.ppSelectionShapes)
            {
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out ShapeRange selectedShapes))
                {
                    return;
                }

                // Deleting a hyperlink removes no shape, so the count taken before the loop stays
                // valid and forward indexing works.
                int count1 = selectedShapes.Count;
                for (int i = 1; i <= count1; i++)
                {
                    Shape shape = selectedShapes[i];
                    // Delete is called only when an action is set for that trigger; a trigger
                    // showing ppActionNone is left as it is.
                    if (shape.ActionSettings[PpMouseActivation.ppMouseClick].Action != PpActionType.ppActionNone)
                    {
                        shape.ActionSettings[PpMouseActivation.ppMouseClick].Hyperlink.Delete();
                    }

                    if (shape.ActionSettings[PpMouseActivation.ppMouseOver].Action != PpActionType.ppActionNone)
                    {
                        shape.ActionSettings[PpMouseActivation.ppMouseOver].Hyperlink.Delete();
                    }

                    // The text check reads the action settings of the shape's whole text range and
                    // is skipped when the shape holds no text.
                    if (shape.TextFrame.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                    {
                        if (shape.TextFrame.TextRange.ActionSettings[PpMouseActivation.ppMouseClick].Action !=
                            PpActionType.ppActionNone)
                        {
                            shape.TextFrame.TextRange.ActionSettings[PpMouseActivation.ppMouseClick].Hyperlink.Delete();
                        }

                        if (shape.TextFrame.TextRange.ActionSettings[PpMouseActivation.ppMouseOver].Action !=
                            PpActionType.ppActionNone)
                        {
                            shape.TextFrame.TextRange.ActionSettings[PpMouseActivation.ppMouseOver].Hyperlink.Delete();
                        }
                    }
                }

                return;
            }

            if (sel.Type == PpSelectionType.ppSelectionSlides)
            {
                SlideRange selectedSlides = sel.SlideRange;
                int count1 = selectedSlides.Count;
                for (int i = 1; i <= count1; i++)
                {
                    // Each slide's Hyperlinks collection is emptied from the last entry back, so
                    // every Delete leaves the lower indexes still valid.
                    int count2 = selectedSlides[i].Hyperlinks.Count;
                    if (count2 > 0)
                    {
                        for (int j = count2; j >= 1; j--)
                        {
                            selectedSlides[i].Hyperlinks[j].Delete();
                        }
                    }
                }

                return;
            }

            if (sel.Type == PpSelectionType.ppSelectionText)
            {
                // Only the selected text range is affected; links elsewhere in the same shape
                // remain.
                if (sel.TextRange.ActionSettings[PpMouseActivation.ppMouseClick].Action !=
                    PpActionType.ppActionNone)
                {
                    sel.TextRange.ActionSettings[PpMouseActivation.ppMouseClick].Hyperlink.Delete();
                }

                if (sel.TextRange.ActionSettings[PpMouseActivation.ppMouseOver].Action != PpActionType.ppActionNone)
                {
                    sel.TextRange.ActionSettings[PpMouseActivation.ppMouseOver].Hyperlink.Delete();
                }

                return;
            }

            throw new InvalidOperationException("不支持的选区类型：" + sel.Type);
        }

        // 删除批注
        private static async Task<(bool success, string message)> RemoveComments(Selection sel)
        {
            try
            {
                // Comments are looked for only in a slide selection, whose SlideRange goes
                // straight to RemoveCommentsCore.
                if (sel.Type == PpSelectionType.ppSelectionSlides)
                {
                    int deletedCount = RemoveCommentsCore(sel.SlideRange);
                    InfoBox.ShowInfo(deletedCount <= 0 ? "未发现可删除的批注" : $"已成功删除 {deletedCount} 条批注");
                    return (true, deletedCount <= 0 ? "未发现可删除的批注" : $"已成功删除 {deletedCount} 条批注");
                }
                else
                {
                    InfoBox.ShowInfo("请选中要删除批注的幻灯片页面");
                    return (false, "请选中要删除批注的幻灯片页面");
                }
            }
            catch (Exception ex)
            {
                InfoBox.ShowInfo("删除批注失败: " + ex.Message);
                return (false, "删除批注失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes every comment on each slide of the range and returns how many were deleted; a
        /// null range gives 0.
        /// </summary>
        private static int RemoveCommentsCore(SlideRange slideRange)
        {
            int deletedCount = 0;
            if (slideRange == null)
            {
                return 0;
            }

            int count1 = slideRange.Count;
            for (int i = 1; i <= count1; i++)
            {
                Slide currentSlide = slideRange[i];
                // Walking each Comments collection from the end keeps the indexes valid as
                // comments go; a slide with 3 comments deletes 3, 2 and 1 and adds 3 to the count.
                for (int num = currentSlide.Comments.Count; num >= 1; num--)
                {
                    currentSlide.Comments[num].Delete();
                    deletedCount++;
                }
            }

            return deletedCount;
        }

        /// <summary>
        /// 删除文本内容
        /// </summary>
        private static async Task<(bool success, string message)> DeleteTextContent(Selection sel)
        {
            try
            {
                int deletedCount = DeleteTextContentCore(sel);
                InfoBox.ShowInfo(deletedCount <= 0 ? "未发现可删除的文本内容" : $"已删除 {deletedCount} 处文本内容");
                return (true, deletedCount <= 0 ? "未发现可删除的文本内容" : $"已删除 {deletedCount} 处文本内容");
            }
            catch (Exception ex)
            {
                InfoBox.ShowInfo("删除文本内容失败: " + ex.Message);
                return (false, "删除文本内容失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears text in the selected shapes or in every shape of the selected slides through
        /// DeleteTextInShapeOrGroup and sums the frames it cleared; a null selection gives 0 and
        /// other types throw.
        /// </summary>
        private static int DeleteTextContentCore(Selection sel)
        {
            int deletedCount = 0;
            if (sel == null)
            {
                return 0;
            }

            if (sel.Type == PpSelectionType.ppSelectionShapes)
            {
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out ShapeRange shapes))
                {
                    return deletedCount;
                }

                // shapes.Count is re-read on each loop test, and clearing text removes no shape,
                // so the bound stays the same throughout.
                for (int i = 1; i <= shapes.Count; i++)
                {
                    deletedCount += DeleteTextInShapeOrGroup(shapes[i]);
                }

                return deletedCount;
            }

            if (sel.Type == PpSelectionType.ppSelectionSlides)
            {
                foreach (Slide slide in sel.SlideRange)
                {
                    // Forward indexing over the slide's shapes works here because no shape is
                    // removed while text is cleared.
                    for (int j = 1; j <= slide.Shapes.Count; j++)
                    {
                        deletedCount += DeleteTextInShapeOrGroup(slide.Shapes[j]);
                    }
                }

                return deletedCount;
            }

            throw new InvalidOperationException("不支持的选区类型：" + sel.Type);
        }

        /// <summary>
        /// 删除形状或组合中的文本
        /// </summary>
        private static int DeleteTextInShapeOrGroup(Shape shape)
        {
            if (shape == null) return 0;

            int deletedCount = 0;

            // A group is opened one level through GroupItems and each item with a text frame is
            // cleared and counted once; a shape that is neither a group nor has a text frame
            // returns 0.
            if (shape.Type == MsoShapeType.msoGroup)
            {
                // 处理组合形状
                for (int j = 1; j <= shape.GroupItems.Count; j++)
                {
                    // HasTextFrame is tested per item, so pictures, lines and other frameless
                    // items inside a group are passed over.
                    if (shape.GroupItems[j].HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue)
                    {
                        // DeleteText empties the text but keeps both the frame and the shape, so
                        // layout and formatting of the box remain.
                        shape.GroupItems[j].TextFrame.DeleteText();
                        deletedCount++;
                    }
                }
            }
            else if (shape.HasTextFrame == Microsoft.Office.Core.MsoTriState.msoTrue)
            {
                // 处理普通形状
                shape.TextFrame.DeleteText();
                deletedCount++;
            }

            return deletedCount;
        }

        // 移除文本边距
        private static async Task<(bool success, string message)> RemoveTextMargin(Selection sel)
        {
            try
            {
                // Success is reported with the number of shapes handled, and a count of zero still
                // returns success with the not-found message.
                int modifiedCount = RemoveTextMarginCore(sel);
                InfoBox.ShowInfo(modifiedCount <= 0 ? "未发现可处理的文本框" : $"已处理 {modifiedCount} 个文本框（边距已置零）");
                return (true, modifiedCount <= 0 ? "未发现可处理的文本框" : $"已处理 {modifiedCount} 个文本框（边距已置零）");
            }
            catch (Exception ex)
            {
                return (false, "移除文本边距失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies RemoveMarginInShape to each selected shape or to each shape on the selected
        /// slides and sums the results, one per shape whose margins were zeroed; a null selection
        /// gives 0 and other types throw.
        /// </summary>
        private static int RemoveTextMarginCore(Selection sel)
        {
            int modifiedCount = 0;
            if (sel == null)
            {
                return modifiedCount;
            }

            if (sel.Type == PpSelectionType.ppSelectionShapes)
            {
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out ShapeRange shapes))
                {
                    return modifiedCount;
                }

                for (int i = 1; i <= shapes.Count; i++)
                {
                    modifiedCount += RemoveMarginInShape(shapes[i]);
                }

                return modifiedCount;
            }

            if (sel.Type == PpSelectionType.ppSelectionSlides)
            {
                foreach (Slide slide in sel.SlideRange)
                {
                    // A foreach over the slide's Shapes works here since changing margins does not
                    // alter which shapes the collection holds.
                    foreach (Shape shape in slide.Shapes)
                    {
                        modifiedCount += RemoveMarginInShape(shape);
                    }
                }

                return modifiedCount;
            }

            throw new InvalidOperationException("不支持的选区类型：" + sel.Type);
        }

        /// <summary>
        /// 处理单个形状的边距
        /// </summary>
        private static int RemoveMarginInShape(Shape shape)
        {
            if (shape == null) return 0;

            // Shapes that report no text frame are skipped before any margin is touched and add 0.
            if (shape.HasTextFrame != Microsoft.Office.Core.MsoTriState.msoTrue)
            {
                return 0;
            }

            // TextFrame2 is tried first; if any of its four setters throws, the TextFrame path
            // sets all four again, and a shape where both fail returns 0. Margins already set by
            // the first attempt before it threw are not undone.
            try
            {
                // 使用TextFrame2好方法
                shape.TextFrame2.MarginLeft = 0;
                shape.TextFrame2.MarginRight = 0;
                shape.TextFrame2.MarginTop = 0;
                shape.TextFrame2.MarginBottom = 0;
                // One shape counts as 1 however many of its margins actually changed, including a
                // shape whose margins were already zero.
                return 1;
            }
            catch
            {
                // 备用方法：使用TextFrame
                try
                {
                    if (shape.TextFrame != null)
                    {
                        shape.TextFrame.MarginLeft = 0;
                        shape.TextFrame.MarginRight = 0;
                        shape.TextFrame.MarginTop = 0;
                        shape.TextFrame.MarginBottom = 0;
                        return 1;
                    }
                }
                catch
                {
                    // 忽略这个形状的错误
                }
            }

            return 0;
        }

        // 删除表格文本内容
        private static async Task<(bool success, string message)> RemoveTableText(Selection sel)
        {
            try
            {
                int deletedCount = RemoveTableTextCore(sel);
                InfoBox.ShowInfo(deletedCount <= 0 ? "未发现可处理的表格文本" : $"已清空 {deletedCount} 个单元格的文本");
                return (true, deletedCount <= 0 ? "未发现可处理的表格文本" : $"已清空 {deletedCount} 个单元格的文本");
            }
            catch (Exception ex)
            {
                InfoBox.ShowInfo("删除表格文本失败: " + ex.Message);
                return (false, "删除表格文本失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Hands each selected shape, or each shape on the selected slides, to
        /// ClearTableTextInShapeOrGroup and sums the cleared cells; shapes that are not tables add
        /// 0, a null selection gives 0 and other types throw.
        /// </summary>
        private static int RemoveTableTextCore(Selection sel)
        {
            int deletedCount = 0;
            if (sel == null)
            {
                return 0;
            }

            if (sel.Type == PpSelectionType.ppSelectionShapes)
            {
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out ShapeRange shapes))
                {
                    return deletedCount;
                }

                for (int i = 1; i <= shapes.Count; i++)
                {
                    deletedCount += ClearTableTextInShapeOrGroup(shapes[i]);
                }

                return deletedCount;
            }

            if (sel.Type == PpSelectionType.ppSelectionSlides)
            {
                foreach (Slide slide in sel.SlideRange)
                {
                    for (int i = 1; i <= slide.Shapes.Count; i++)
                    {
                        deletedCount += ClearTableTextInShapeOrGroup(slide.Shapes[i]);
                    }
                }

                return deletedCount;
            }

            throw new InvalidOperationException("不支持的选区类型：" + sel.Type);
        }

        /// <summary>
        /// 清除形状或组合中的表格文本
        /// </summary>
        private static int ClearTableTextInShapeOrGroup(Shape shape)
        {
            if (shape == null) return 0;

            int deletedCount = 0;

            // Groups are searched recursively, so a table nested at any depth of groups is still
            // reached.
            if (shape.Type == MsoShapeType.msoGroup)
            {
                // 递归处理组合中的子形状
                for (int j = 1; j <= shape.GroupItems.Count; j++)
                {
                    deletedCount += ClearTableTextInShapeOrGroup(shape.GroupItems[j]);
                }
            }
            else if (shape.Type == MsoShapeType.msoTable)
            {
                // 处理表格
                foreach (Row row in shape.Table.Rows)
                {
                    // Each row is walked across the table's column count and every cell is cleared
                    // and counted whether or not it held text; a table with 2 rows and 5 columns
                    // adds 10.
                    for (int cellIndex = 1; cellIndex <= shape.Table.Columns.Count; cellIndex++)
                    {
                        // A cell's text lives in the cell's own shape, so emptying that shape's
                        // text frame clears the content while rows, columns and sizes stay.
                        row.Cells[cellIndex].Shape.TextFrame.DeleteText();
                        deletedCount++;
                    }
                }
            }

            return deletedCount;
        }

        // 删除与所选图形相同位置的图形
        private static async Task<(bool success, string message)> RemoveSamePositionShapes(Selection sel)
        {
            try
            {
                // Needs a shape selection; the first shape of the range becomes the anchor even
                // when more are selected, and the tolerance is fixed at 10 points.
                if (sel.Type == PpSelectionType.ppSelectionShapes)
                {
                    Slides slides = PptHandler.Instance.pptApp.ActivePresentation.Slides;

                    if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out ShapeRange selRange) || selRange.Count == 0)
                    {
                        return (false, "请选中一个形状");
                    }

                    Shape anchorShape = selRange[1];
                    // The same routine as the NoUi path, with the same tolerance that path uses by
                    // default.
                    int deleted = RemoveSamePositionShapesCore(slides, anchorShape, 10f);
                    InfoBox.ShowInfo(deleted <= 0 ? "未找到需要删除的同位置形状" : $"已删除 {deleted} 个与所选图形相同位置的图形");
                    return (true, deleted <= 0 ? "未找到需要删除的同位置形状" : $"已删除 {deleted} 个与所选图形相同位置的图形");
                }
                else
                {
                    InfoBox.ShowInfo("请选中1个图形");
                    return (false, "请选中1个图形");
                }
            }
            catch (Exception ex)
            {
                InfoBox.ShowInfo("删除相同位置形状失败: " + ex.Message);
                return (false, "删除相同位置形状失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 删除指定位置附近的形状（根据中心点容差判断）
        /// </summary>
        private static int RemoveSamePositionShapesCore(Slides slides, Shape anchorShape, float tolerance)
        {
            if (slides == null || anchorShape == null) return 0;

            // Centres, not corners, are compared. An anchor at Left 100, Width 50, Top 40, Height
            // 20 has its centre at (125, 50); a tolerance of 10 accepts shapes whose centre lies
            // in the square from (115, 40) to (135, 60), edges included.
            float targetLeft = anchorShape.Left + anchorShape.Width / 2;
            float targetTop = anchorShape.Top + anchorShape.Height / 2;

            // -1 marks the anchor's slide as unknown and turns off the skip in the loop below.
            int anchorSlideIndex = -1;
            try
            {
                // When Parent is not a Slide the as-cast yields null, and errors while reading it
                // are swallowed, so in either case the index stays -1.
                Slide anchorSlide = anchorShape.Parent as Slide;
                if (anchorSlide != null)
                {
                    anchorSlideIndex = anchorSlide.SlideIndex;
                }
            }
            catch
            {
                // ignore
            }

            int deleted = 0;
            // Every slide of the presentation is visited in collection order.
            foreach (Slide slide in slides)
            {
                // The anchor's own slide is skipped completely, so other shapes at the same spot
                // on that slide are kept; only other slides are searched.
                if (anchorSlideIndex > 0 && slide.SlideIndex == anchorSlideIndex)
                {
                    continue; // 跳过同一页（锚图形将在最后删除）
                }

                // Shapes are tested from the last index back so a deletion does not shift the
                // shapes still to be tested.
                for (int i = slide.Shapes.Count; i >= 1; i--)
                {
                    Shape shape = slide.Shapes[i];
                    // Each shape's centre is computed the same way as the anchor's, from its left,
                    // top, width and height.
                    float centerX = shape.Left + shape.Width / 2;
                    float centerY = shape.Top + shape.Height / 2;

                    // When the anchor slide is unknown no slide is skipped, so the anchor matches
                    // itself on its own slide and is deleted and counted in this loop; the later
                    // Delete then fails and is ignored.
                    if (centerX >= targetLeft - tolerance && centerX <= targetLeft + tolerance &&
                        centerY >= targetTop - tolerance && centerY <= targetTop + tolerance)
                    {
                        shape.Delete();
                        deleted++;
                    }
                }
            }

            try
            {
                // The anchor is removed after the search and is not part of the returned count; an
                // error here, such as the anchor having been deleted in the loop already, is
                // ignored.
                anchorShape.Delete();
            }
            catch
            {
                // ignore
            }

            return deleted;
        }

        /// <summary>
        /// 枚举当前选区中的所有形状（可选平铺组合中的子形状）
        /// </summary>
        private static IEnumerable<Shape> EnumerateShapes(Selection sel, bool flattenGroupItems)
        {
            // As an iterator, nothing here runs until the caller starts enumerating, and each COM
            // read happens only when the next item is requested.
            if (sel == null)
            {
                yield break;
            }

            if (sel.Type == PpSelectionType.ppSelectionShapes)
            {
                if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out ShapeRange shapes))
                {
                    yield break;
                }

                for (int i = 1; i <= shapes.Count; i++)
                {
                    Shape shape = shapes[i];
                    // Null entries are skipped; with flattening on, a group yields its GroupItems
                    // one level deep instead of itself, and null items are skipped too.
                    if (shape == null) continue;

                    if (flattenGroupItems && shape.Type == MsoShapeType.msoGroup)
                    {
                        for (int j = 1; j <= shape.GroupItems.Count; j++)
                        {
                            Shape child = shape.GroupItems[j];
                            if (child != null)
                            {
                                yield return child;
                            }
                        }
                    }
                    else
                    {
                        yield return shape;
                    }
                }

                yield break;
            }

            // Slide selections yield the shapes of every selected slide in index order, with the
            // same group handling as for selected shapes.
            if (sel.Type == PpSelectionType.ppSelectionSlides)
            {
                foreach (Slide slide in sel.SlideRange)
                {
                    for (int i = 1; i <= slide.Shapes.Count; i++)
                    {
                        Shape shape = slide.Shapes[i];
                        if (shape == null) continue;

                        if (flattenGroupItems && shape.Type == MsoShapeType.msoGroup)
                        {
                            for (int j = 1; j <= shape.GroupItems.Count; j++)
                            {
                                Shape child = shape.GroupItems[j];
                                if (child != null)
                                {
                                    yield return child;
                                }
                            }
                        }
                        else
                        {
                            yield return shape;
                        }
                    }
                }

                yield break;
            }

            // Any other selection type, text included, yields nothing, so the NoUi fill, border,
            // shadow and ungroup methods then report that nothing was found.
            yield break;
        }

        /// <summary>
        /// 删除占位符
        /// </summary>
        private static async Task<(bool success, string message)> RemovePlaceholders(Selection sel)
        {
            try
            {
                Application app = PptHandler.Instance.pptApp;
                int deletedCount = RemovePlaceholdersCore(sel);
                // Unlike the other actions, finding no placeholders is returned as a failure
                // tuple, although an InfoBox is still shown.
                if (deletedCount > 0)
                {
                    InfoBox.ShowInfo($"已成功删除 {deletedCount} 个占位符");
                    return (true, $"已成功删除 {deletedCount} 个占位符");
                }
                else
                {
                    InfoBox.ShowInfo("未找到可删除的占位符");
                    return (false, "未找到可删除的占位符");
                }
            }
            catch (Exception ex)
            {
                InfoBox.ShowInfo("删除占位符失败: " + ex.Message);
                return (false, "删除占位符失败: " + ex.Message);
            }
        }

        private static int RemovePlaceholdersCore(Selection sel)
        {
            if (sel == null)
            {
                return 0;
            }

            int deletedCount = 0;
            int maxAttempts = 3; // 防止对某些占位符反复删除失败或新生成

            if (sel.Type == PpSelectionType.ppSelectionSlides)
            {
                foreach (Slide slide in sel.SlideRange)
                {
                    // Each selected slide is processed on its own and the per-slide counts are
                    // added together.
                    deletedCount += RemovePlaceholdersFromSlide(slide, maxAttempts);
                }

                return deletedCount;
            }

            if (sel.Type == PpSelectionType.ppSelectionShapes)
            {
                // The slide is taken from the first entry of the shape selection's SlideRange, and
                // every placeholder on it is removed, selected or not; a null range leads to 0.
                Slide activeSlide = sel.SlideRange != null
                    ? sel.SlideRange[1]
                    : null;

                if (activeSlide != null)
                {
                    return RemovePlaceholdersFromSlide(activeSlide, maxAttempts);
                }

                return 0;
            }

            // 当前选区不支持自动识别占位符范围时
            return 0;
        }

        /// <summary>
        /// 在指定幻灯片中删除占位符（循环多次尝试防止残留）
        /// </summary>
        private static int RemovePlaceholdersFromSlide(Slide slide, int maxAttempts)
        {
            if (slide == null) return 0;

            int deletedCount = 0;
            // Each pass deletes placeholders from the last index back and counts every Delete that
            // succeeds; passes repeat up to maxAttempts while placeholders remain and the previous
            // pass changed their number.
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                // Re-read on each pass because deletion changes the collection. With 4
                // placeholders of which 1 cannot be deleted, the first pass counts 3 and leaves 1,
                // the second pass fails on it, the count stays at 1 and the loop stops, giving 3.
                int placeholderCount = slide.Shapes.Placeholders.Count;
                if (placeholderCount == 0)
                {
                    break;
                }

                for (int i = placeholderCount; i >= 1; i--)
                {
                    try
                    {
                        slide.Shapes.Placeholders[i].Delete();
                        deletedCount++;
                    }
                    catch (Exception ex)
                    {
                        // A failed Delete is logged with its attempt number and the pass goes on
                        // to the next lower index.
                        LogHelper.WriteLog($"删除占位符时出错 (尝试 {attempt + 1}): {ex.Message}");
                    }
                }

                // 检查是否仍有占位符存在（删除后数量不变说明无法删除）
                if (slide.Shapes.Placeholders.Count == placeholderCount)
                {
                    break;
                }
            }

            return deletedCount;
        }

        /// <summary>
        /// 删除所有形状
        /// </summary>
        private static async Task<(bool success, string message)> DeleteAllShapes(Selection sel)
        {
            try
            {
                // A shape selection deletes only the selected shapes; every other selection type
                // deletes all shapes on each slide of its SlideRange.
                if (sel.Type == PpSelectionType.ppSelectionShapes)
                {
                    if (PowerPointSelectionGuard.TryGetShapeRange(sel, out ShapeRange shapes))
                    {
                        // Shapes are deleted from the last index back so the lower indexes of the
                        // range still name shapes not yet deleted.
                        for (int i = shapes.Count; i >= 1; i--)
                        {
                            shapes[i].Delete();
                        }
                    }
                    else
                    {
                        return (false, "无法获取选中的形状范围");
                    }
                }
                else
                {
                    foreach (Slide slide in sel.SlideRange)
                    {
                        for (int i = slide.Shapes.Count; i >= 1; i--)
                        {
                            slide.Shapes[i].Delete();
                        }
                    }
                }
                // The message carries no count, and any failure is reported through the catch
                // below instead.
                InfoBox.ShowInfo("已成功删除所有形状");
                return (true, "已成功删除所有形状");
            }
            catch (Exception ex)
            {
                InfoBox.ShowInfo("删除形状失败: " + ex.Message);
                return (false, "删除形状失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 移除形状填充
        /// </summary>
        private static async Task<(bool success, string message)> RemoveShapeFill(Selection sel)
        {
            try
            {
                // 重新获取当前选择，避免使用无效引用
                var application = PptHandler.Instance.pptApp;
                if (application == null)
                {
                    InfoBox.ShowInfo("PowerPoint应用程序不可用");
                    return (false, "PowerPoint应用程序不可用");
                }

                // The passed selection is replaced by the current one, so the result follows
                // whatever is selected at this moment.
                sel = application.ActiveWindow.Selection;
                if (sel.Type == PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowInfo("请先选择要操作的形状或幻灯片");
                    return (false, "请先选择要操作的形状或幻灯片");
                }

                // 刷新COM对象引用
                try
                {
                    // A failure of this command is only logged and does not stop the operation.
                    application.CommandBars.ExecuteMso("Refresh");
                }
                catch (Exception refreshEx)
                {
                    LogHelper.WriteLog("刷新COM对象时出错: " + refreshEx.Message);
                }

                // A slide selection hides the fill of every top-level shape and, for a group, of
                // each group item; slide.Shapes[i] is read afresh at each use.
                if (sel.Type == PpSelectionType.ppSelectionSlides)
                {
                    // 处理选中的幻灯片
                    foreach (Slide slide in sel.SlideRange)
                    {
                        for (int i = 1; i <= slide.Shapes.Count; i++)
                        {
                            if (slide.Shapes[i].Type == MsoShapeType.msoGroup)
                            {
                                // 处理组合形状
                                for (int j = 1; j <= slide.Shapes[i].GroupItems.Count; j++)
                                {
                                    var groupItem = slide.Shapes[i].GroupItems[j];
                                    if (groupItem.Fill.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                                    {
                                        groupItem.Fill.Visible = MsoTriState.msoFalse;
                                    }
                                }
                            }
                            else
                            {
                                if (slide.Shapes[i].Fill.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                                {
                                    slide.Shapes[i].Fill.Visible = MsoTriState.msoFalse;
                                }
                            }
                        }
                    }
                    InfoBox.ShowInfo("已成功移除形状填充");
                    return (true, "已成功移除形状填充");
                }

                if (sel.Type == PpSelectionType.ppSelectionShapes)
                {
                    // 检查ShapeRange是否有效
                    if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out ShapeRange shapeRange))
                    {
                        InfoBox.ShowInfo("无法获取选中的形状范围");
                        return (false, "无法获取选中的形状范围");
                    }

                    // Checked again after the guard succeeds, so an empty range gets its own
                    // message rather than a silent success.
                    if (shapeRange == null || shapeRange.Count == 0)
                    {
                        InfoBox.ShowInfo("没有选中的形状");
                        return (false, "没有选中的形状");
                    }

                    // 使用安全的方法处理形状
                    for (int i = 1; i <= shapeRange.Count; i++)
                    {
                        // Each top-level shape has its own try, so one failing shape is logged by
                        // its index while the others continue.
                        try
                        {
                            // 检查形状是否仍然有效
                            if (shapeRange[i] == null)
                            {
                                continue;
                            }

                            if (shapeRange[i].Type == MsoShapeType.msoGroup)
                            {
                                // 处理组合形状
                                for (int j = 1; j <= shapeRange[i].GroupItems.Count; j++)
                                {
                                    var groupItem = shapeRange[i].GroupItems[j];
                                    if (groupItem != null && groupItem.Fill.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                                    {
                                        groupItem.Fill.Visible = MsoTriState.msoFalse;
                                    }
                                }
                            }
                            else
                            {
                                if (shapeRange[i].Fill.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                                {
                                    shapeRange[i].Fill.Visible = MsoTriState.msoFalse;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // 记录单个形状的错误，但继续处理其他形状
                            LogHelper.WriteLog($"处理形状 {i} 时出错: {ex.Message}");
                        }
                    }
                }
                else
                {
                    // 无选中对象时：使用当前页幻灯片
                    try
                    {
                        // Reached for selection types other than none, slides and shapes, such as
                        // a text selection; it works on every shape of the slide shown in the
                        // active view.
                        var currentSlideNoSel = (Slide)PptHandler.Instance.pptApp.ActiveWindow.View.Slide;
                        for (int i = 1; i <= currentSlideNoSel.Shapes.Count; i++)
                        {
                            if (currentSlideNoSel.Shapes[i].Type == MsoShapeType.msoGroup)
                            {
                                for (int j = 1; j <= currentSlideNoSel.Shapes[i].GroupItems.Count; j++)
                                {
                                    var groupItem = currentSlideNoSel.Shapes[i].GroupItems[j];
                                    if (groupItem.Fill.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                                    {
                                        groupItem.Fill.Visible = MsoTriState.msoFalse;
                                    }
                                }
                            }
                            else
                            {
                                if (currentSlideNoSel.Shapes[i].Fill.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                                {
                                    currentSlideNoSel.Shapes[i].Fill.Visible = MsoTriState.msoFalse;
                                }
                            }
                        }
                        InfoBox.ShowInfo("已成功移除形状填充");
                        return (true, "已成功移除形状填充");
                    }
                    catch (Exception ex)
                    {
                        InfoBox.ShowInfo("移除形状填充失败: " + ex.Message);
                        return (false, "移除形状填充失败: " + ex.Message);
                    }
                }

                // Reached after the shape branch; the message does not say how many shapes were
                // changed.
                InfoBox.ShowInfo("已成功移除形状填充");
                return (true, "已成功移除形状填充");
            }
            catch (System.Runtime.InteropServices.COMException comEx)
            {
                // COM errors are reported with their own prefix; the general catch below handles
                // every other exception.
                LogHelper.WriteLog("COM异常 - 移除形状填充失败: " + comEx.Message);
                InfoBox.ShowInfo("移除形状填充失败 (COM异常): " + comEx.Message);
                return (false, "移除形状填充失败 (COM异常): " + comEx.Message);
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("移除形状填充失败: " + ex.Message);
                InfoBox.ShowInfo("移除形状填充失败: " + ex.Message);
                return (false, "移除形状填充失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 移除形状边框
        /// </summary>
        private static async Task<(bool success, string message)> RemoveShapeBorder(Selection sel)
        {
            try
            {
                // 重新获取当前选择，避免使用无效引用
                var application = PptHandler.Instance.pptApp;
                if (application == null)
                {
                    InfoBox.ShowInfo("PowerPoint应用程序不可用");
                    return (false, "PowerPoint应用程序不可用");
                }

                // As in the fill removal, the current selection is read again and the passed one
                // is not used.
                sel = application.ActiveWindow.Selection;
                if (sel.Type == PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowInfo("请先选择要操作的形状或幻灯片");
                    return (false, "请先选择要操作的形状或幻灯片");
                }

                // 刷新COM对象引用
                try
                {
                    application.CommandBars.ExecuteMso("Refresh");
                }
                catch (Exception refreshEx)
                {
                    LogHelper.WriteLog("刷新COM对象时出错: " + refreshEx.Message);
                }

                if (sel.Type == PpSelectionType.ppSelectionSlides)
                {
                    // 处理选中的幻灯片
                    foreach (Slide slide in sel.SlideRange)
                    {
                        for (int i = 1; i <= slide.Shapes.Count; i++)
                        {
                            if (slide.Shapes[i].Type == MsoShapeType.msoGroup)
                            {
                                // 处理组合形状
                                for (int j = 1; j <= slide.Shapes[i].GroupItems.Count; j++)
                                {
                                    var groupItem = slide.Shapes[i].GroupItems[j];
                                    if (groupItem.Line.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                                    {
                                        groupItem.Line.Visible = MsoTriState.msoFalse;
                                        // Besides hiding the outline, its weight is set to 0, so
                                        // the former weight is not kept if the line is made
                                        // visible again.
                                        groupItem.Line.Weight = 0;
                                    }
                                }
                            }
                            else
                            {
                                if (slide.Shapes[i].Line.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                                {
                                    slide.Shapes[i].Line.Visible = MsoTriState.msoFalse;
                                    slide.Shapes[i].Line.Weight = 0;
                                }
                            }
                        }
                    }
                    InfoBox.ShowInfo("已成功移除形状边框");
                    return (true, "已成功移除形状边框");
                }

                if (sel.Type == PpSelectionType.ppSelectionShapes)
                {
                    // 检查ShapeRange是否有效
                    if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out ShapeRange shapeRange))
                    {
                        InfoBox.ShowInfo("无法获取选中的形状范围");
                        return (false, "无法获取选中的形状范围");
                    }

                    if (shapeRange == null || shapeRange.Count == 0)
                    {
                        InfoBox.ShowInfo("没有选中的形状");
                        return (false, "没有选中的形状");
                    }

                    // 使用安全的方法处理形状
                    for (int i = 1; i <= shapeRange.Count; i++)
                    {
                        // A failing top-level shape is logged by its index and the loop continues
                        // with the next one.
                        try
                        {
                            // 检查形状是否仍然有效
                            if (shapeRange[i] == null)
                            {
                                continue;
                            }

                            if (shapeRange[i].Type == MsoShapeType.msoGroup)
                            {
                                // 处理组合形状
                                for (int j = 1; j <= shapeRange[i].GroupItems.Count; j++)
                                {
                                    var groupItem = shapeRange[i].GroupItems[j];
                                    if (groupItem != null && groupItem.Line.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                                    {
                                        groupItem.Line.Visible = MsoTriState.msoFalse;
                                        groupItem.Line.Weight = 0;
                                    }
                                }
                            }
                            else
                            {
                                if (shapeRange[i].Line.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                                {
                                    shapeRange[i].Line.Visible = MsoTriState.msoFalse;
                                    shapeRange[i].Line.Weight = 0;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // 记录单个形状的错误，但继续处理其他形状
                            LogHelper.WriteLog($"处理形状 {i} 时出错: {ex.Message}");
                        }
                    }
                }
                else
                {
                    // 当没有选择形状时，尝试处理当前幻灯片的所有形状
                    try
                    {
                        // Text and other selection types fall back to every shape on the slide of
                        // the active view, as in the fill removal.
                        var currentSlideNoSelB = (Slide)PptHandler.Instance.pptApp.ActiveWindow.View.Slide;
                        for (int i = 1; i <= currentSlideNoSelB.Shapes.Count; i++)
                        {
                            if (currentSlideNoSelB.Shapes[i].Type == MsoShapeType.msoGroup)
                            {
                                for (int j = 1; j <= currentSlideNoSelB.Shapes[i].GroupItems.Count; j++)
                                {
                                    var groupItem = currentSlideNoSelB.Shapes[i].GroupItems[j];
                                    if (groupItem.Line.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                                    {
                                        groupItem.Line.Visible = MsoTriState.msoFalse;
                                        groupItem.Line.Weight = 0;
                                    }
                                }
                            }
                            else
                            {
                                if (currentSlideNoSelB.Shapes[i].Line.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                                {
                                    currentSlideNoSelB.Shapes[i].Line.Visible = MsoTriState.msoFalse;
                                    currentSlideNoSelB.Shapes[i].Line.Weight = 0;
                                }
                            }
                        }
                        InfoBox.ShowInfo("已成功移除形状边框");
                        return (true, "已成功移除形状边框");
                    }
                    catch (Exception ex)
                    {
                        InfoBox.ShowInfo("移除形状边框失败: " + ex.Message);
                        return (false, "移除形状边框失败: " + ex.Message);
                    }
                }

                InfoBox.ShowInfo("已成功移除形状边框");
                return (true, "已成功移除形状边框");
            }
            catch (System.Runtime.InteropServices.COMException comEx)
            {
                // COM errors get their own prefix; the general catch below reports all other
                // exceptions.
                LogHelper.WriteLog("COM异常 - 移除形状边框失败: " + comEx.Message);
                InfoBox.ShowInfo("移除形状边框失败 (COM异常): " + comEx.Message);
                return (false, "移除形状边框失败 (COM异常): " + comEx.Message);
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("移除形状边框失败: " + ex.Message);
                InfoBox.ShowInfo("移除形状边框失败: " + ex.Message);
                return (false, "移除形状边框失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 移除形状阴影
        /// </summary>
        private static async Task<(bool success, string message)> RemoveShapeShadow(Selection sel)
        {
            try
            {
                // 重新获取当前选择，避免使用无效引用
                var application = PptHandler.Instance.pptApp;
                if (application == null)
                {
                    InfoBox.ShowInfo("PowerPoint应用程序不可用");
                    return (false, "PowerPoint应用程序不可用");
                }

                // As in the fill removal, the current selection is read again and the passed one
                // is not used.
                sel = application.ActiveWindow.Selection;
                if (sel.Type == PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowInfo("请先选择要操作的形状或幻灯片");
                    return (false, "请先选择要操作的形状或幻灯片");
                }

                // 刷新COM对象引用
                try
                {
                    application.CommandBars.ExecuteMso("Refresh");
                }
                catch (Exception refreshEx)
                {
                    LogHelper.WriteLog("刷新COM对象时出错: " + refreshEx.Message);
                }

                if (sel.Type == PpSelectionType.ppSelectionSlides)
                {
                    // 处理选中的幻灯片
                    foreach (Slide slide in sel.SlideRange)
                    {
                        for (int i = 1; i <= slide.Shapes.Count; i++)
                        {
                            if (slide.Shapes[i].Type == MsoShapeType.msoGroup)
                            {
                                // 处理组合形状
                                for (int j = 1; j <= slide.Shapes[i].GroupItems.Count; j++)
                                {
                                    var groupItem = slide.Shapes[i].GroupItems[j];
                                    if (groupItem.Shadow.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                                    {
                                        groupItem.Shadow.Visible = MsoTriState.msoFalse;
                                    }
                                }
                            }
                            else
                            {
                                if (slide.Shapes[i].Shadow.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                                {
                                    slide.Shapes[i].Shadow.Visible = MsoTriState.msoFalse;
                                }
                            }
                        }
                    }
                    InfoBox.ShowInfo("已成功移除形状阴影");
                    return (true, "已成功移除形状阴影");
                }

                if (sel.Type == PpSelectionType.ppSelectionShapes)
                {
                    if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out ShapeRange shapeRange))
                    {
                        return (false, "无法获取选中的形状范围");
                    }

                    // There is no per-shape try here, so an exception on one shape ends the loop
                    // and reaches the catches below, and shapes already changed stay changed.
                    for (int i = 1; i <= shapeRange.Count; i++)
                    {
                        if (shapeRange[i].Type == MsoShapeType.msoGroup)
                        {
                            // 处理组合形状
                            for (int j = 1; j <= shapeRange[i].GroupItems.Count; j++)
                            {
                                var groupItem = shapeRange[i].GroupItems[j];
                                if (groupItem.Shadow.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                                {
                                    groupItem.Shadow.Visible = MsoTriState.msoFalse;
                                }
                            }
                        }
                        else
                        {
                            if (shapeRange[i].Shadow.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                            {
                                shapeRange[i].Shadow.Visible = MsoTriState.msoFalse;
                            }
                        }
                    }
                }
                else
                {
                    // 没有选中对象：使用当前页
                    try
                    {
                        // Text and other selection types fall back to every shape on the slide of
                        // the active view.
                        var currentSlideNoSel = (Slide)PptHandler.Instance.pptApp.ActiveWindow.View.Slide;
                        for (int i = 1; i <= currentSlideNoSel.Shapes.Count; i++)
                        {
                            if (currentSlideNoSel.Shapes[i].Type == MsoShapeType.msoGroup)
                            {
                                for (int j = 1; j <= currentSlideNoSel.Shapes[i].GroupItems.Count; j++)
                                {
                                    var groupItem = currentSlideNoSel.Shapes[i].GroupItems[j];
                                    if (groupItem.Shadow.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                                    {
                                        groupItem.Shadow.Visible = MsoTriState.msoFalse;
                                    }
                                }
                            }
                            else
                            {
                                if (currentSlideNoSel.Shapes[i].Shadow.Visible == Microsoft.Office.Core.MsoTriState.msoTrue)
                                {
                                    currentSlideNoSel.Shapes[i].Shadow.Visible = MsoTriState.msoFalse;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        InfoBox.ShowInfo("移除形状阴影失败: " + ex.Message);
                        return (false, "移除形状阴影失败: " + ex.Message);
                    }
                    InfoBox.ShowInfo("已成功移除形状阴影");
                    return (true, "已成功移除形状阴影");
                }

                InfoBox.ShowInfo("已成功移除形状阴影");
                return (true, "已成功移除形状阴影");
            }
            catch (System.Runtime.InteropServices.COMException comEx)
            {
                LogHelper.WriteLog("COM异常 - 移除形状阴影失败: " + comEx.Message);
                InfoBox.ShowInfo("移除形状阴影失败 (COM异常): " + comEx.Message);
                return (false, "移除形状阴影失败 (COM异常): " + comEx.Message);
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("移除形状阴影失败: " + ex.Message);
                InfoBox.ShowInfo("移除形状阴影失败: " + ex.Message);
                return (false, "移除形状阴影失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 取消组合
        /// </summary>
        private static async Task<(bool success, string message)> UngroupShapes(Selection sel)
        {
            try
            {
                // 重新获取当前选择，避免使用无效引用
                var application = PptHandler.Instance.pptApp;
                if (application == null)
                {
                    InfoBox.ShowInfo("PowerPoint应用程序不可用");
                    return (false, "PowerPoint应用程序不可用");
                }

                // As in the other style actions, the current selection is read again and the
                // passed one is not used.
                sel = application.ActiveWindow.Selection;
                if (sel.Type == PpSelectionType.ppSelectionNone)
                {
                    InfoBox.ShowInfo("请先选择要操作的形状或幻灯片");
                    return (false, "请先选择要操作的形状或幻灯片");
                }

                // 刷新COM对象引用
                try
                {
                    application.CommandBars.ExecuteMso("Refresh");
                }
                catch (Exception refreshEx)
                {
                    LogHelper.WriteLog("刷新COM对象时出错: " + refreshEx.Message);
                }

                if (sel.Type == PpSelectionType.ppSelectionSlides)
                {
                    // 处理选中的幻灯片
                    foreach (Slide slide in sel.SlideRange)
                    {
                        // Shapes are walked from the last index back because ungrouping dissolves
                        // the group and changes the slide's shape collection.
                        for (int i = slide.Shapes.Count; i >= 1; i--)
                        {
                            if (slide.Shapes[i].Type == MsoShapeType.msoGroup)
                            {
                                slide.Shapes[i].Ungroup();
                            }
                        }
                    }
                    InfoBox.ShowInfo("已成功取消组合");
                    return (true, "已成功取消组合");
                }

                if (sel.Type == PpSelectionType.ppSelectionShapes)
                {
                    if (!PowerPointSelectionGuard.TryGetShapeRange(sel, out ShapeRange shapeRange))
                    {
                        return (false, "无法获取选中的形状范围");
                    }

                    // The same reverse order is used over the selected range so that earlier
                    // indexes are not affected by ungrouping at the current one.
                    for (int i = shapeRange.Count; i >= 1; i--)
                    {
                        if (shapeRange[i].Type == MsoShapeType.msoGroup)
                        {
                            shapeRange[i].Ungroup();
                        }
                    }
                }
                else
                {
                    // 无选中对象：使用当前页
                    try
                    {
                        // Text and other selection types ungroup every group on the slide of the
                        // active view, again from the last index back.
                        var currentSlideNoSel = (Slide)PptHandler.Instance.pptApp.ActiveWindow.View.Slide;
                        for (int i = currentSlideNoSel.Shapes.Count; i >= 1; i--)
                        {
                            if (currentSlideNoSel.Shapes[i].Type == MsoShapeType.msoGroup)
                            {
                                currentSlideNoSel.Shapes[i].Ungroup();
                            }
                        }
                        InfoBox.ShowInfo("已成功取消组合");
                        return (true, "已成功取消组合");
                    }
                    catch (Exception ex)
                    {
                        InfoBox.ShowInfo("取消组合失败: " + ex.Message);
                        return (false, "取消组合失败: " + ex.Message);
                    }
                }

                // Reached after the shape branch; the message reports no count, and failures
                // arrive through the catches below.
                InfoBox.ShowInfo("已成功取消组合");
                return (true, "已成功取消组合");
            }
            catch (System.Runtime.InteropServices.COMException comEx)
            {
                LogHelper.WriteLog("COM异常 - 取消组合失败: " + comEx.Message);
                InfoBox.ShowInfo("取消组合失败 (COM异常): " + comEx.Message);
                return (false, "取消组合失败 (COM异常): " + comEx.Message);
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("取消组合失败: " + ex.Message);
                InfoBox.ShowInfo("取消组合失败: " + ex.Message);
                return (false, "取消组合失败: " + ex.Message);
            }
        }
    }
}
